/*
 * The platform's part of localization: reads the device's culture and applies a culture to the
 * running threads.
 */
using System.Globalization;

namespace Obrabex.Mobile.Mail.UI.Localization
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();

        void SetLocale(CultureInfo ci);
    }
}
