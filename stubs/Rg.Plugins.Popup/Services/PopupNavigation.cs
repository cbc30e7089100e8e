// Stand-in for Rg.Plugins.Popup's PopupNavigation: the application's popup stack. A popup pushed gets the
// application as parent (its resources) and appears; a popup removed disappears.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Events;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Services
{
    /// <summary>
    /// Popups are only kept in a list and get their appearing and disappearing calls; nothing is
    /// drawn or animated, and animate only reaches the event arguments, whereas the library shows
    /// each popup on the platform with its animation.
    /// </summary>
    public static class PopupNavigation
    {
        public static IPopupNavigation Instance { get; } = new PopupNavigationImplementation();

        private sealed class PopupNavigationImplementation : IPopupNavigation
        {
            private readonly List<PopupPage> _stack = new List<PopupPage>();

            public event EventHandler<PopupNavigationEventArgs> Pushed;

            public event EventHandler<PopupNavigationEventArgs> Popped;

            public IReadOnlyList<PopupPage> PopupStack => _stack.ToArray();

            public async Task PushAsync(PopupPage page, bool animate = true)
            {
                await Task.CompletedTask;
                if (_stack.Contains(page))
                    throw new InvalidOperationException("The page has been pushed already.");
                page.Parent = Application.Current;
                _stack.Add(page);
                page.SendAppearing();
                Pushed?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            }

            public async Task PopAsync(bool animate = true)
            {
                if (_stack.Count == 0)
                    throw new IndexOutOfRangeException("No page in the popup stack.");
                await RemovePageAsync(_stack[_stack.Count - 1], animate);
            }

            public async Task PopAllAsync(bool animate = true)
            {
                while (_stack.Count > 0)
                    await RemovePageAsync(_stack[_stack.Count - 1], animate);
            }

            public async Task RemovePageAsync(PopupPage page, bool animate = true)
            {
                await Task.CompletedTask;
                if (!_stack.Remove(page))
                    throw new InvalidOperationException("The page is not in the popup stack.");
                page.SendDisappearing();
                page.Parent = null;
                Popped?.Invoke(this, new PopupNavigationEventArgs(page, animate));
            }
        }
    }
}
