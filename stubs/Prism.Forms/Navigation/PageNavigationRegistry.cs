// Stand-in for Prism's PageNavigationRegistry (Prism.Forms): navigation name -> page type and view model type.
using System;
using System.Collections.Generic;

namespace Prism.Navigation
{
    public static class PageNavigationRegistry
    {
        private static readonly Dictionary<string, KeyValuePair<Type, Type>> s_pages = new Dictionary<string, KeyValuePair<Type, Type>>();

        public static void Register(string name, Type pageType, Type viewModelType)
        {
            lock (s_pages)
                s_pages[name] = new KeyValuePair<Type, Type>(pageType, viewModelType);
        }

        public static Type GetPageType(string name) => Get(name).Key;

        public static Type GetViewModelType(string name) => Get(name).Value;

        private static KeyValuePair<Type, Type> Get(string name)
        {
            lock (s_pages)
            {
                if (s_pages.TryGetValue(name, out var entry))
                    return entry;
            }
            // A name never registered throws KeyNotFoundException here, whereas Prism's
            // GetPageType gives null.
            throw new KeyNotFoundException($"No page is registered for navigation under the name '{name}'.");
        }
    }
}
