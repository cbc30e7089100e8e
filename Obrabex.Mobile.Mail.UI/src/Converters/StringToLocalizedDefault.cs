using System;
using System.Globalization;
using Obrabex.Mobile.Mail.UI.Localization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The text itself, or when it is empty the localized form of the parameter.
    /// </summary>
    public class StringToLocalizedDefault : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var text = value as string;
            return string.IsNullOrWhiteSpace(text) ? ResourceResolver.Current.Localize(parameter as string) : text;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
