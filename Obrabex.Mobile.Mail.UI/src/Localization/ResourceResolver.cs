/*
 * Looks texts up in the app's string table (Localization/AppResources.resx, embedded) in the
 * current UI culture, which the platform's ILocalize sets. A text that the table lacks is shown as
 * it is.
 */
using System.Globalization;
using System.Resources;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.UI.Localization
{
    public class ResourceResolver : IStringLocalizer
    {
        private static readonly ResourceManager ResourceManager =
            new ResourceManager("Obrabex.Mobile.Mail.UI.Localization.AppResources", typeof(ResourceResolver).Assembly);

        private static ResourceResolver _current;

        public static ResourceResolver Current => _current ?? (_current = new ResourceResolver());

        public string Localize(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return ResourceManager.GetString(text, CultureInfo.CurrentUICulture) ?? text;
        }
    }
}
