/*
 * Maps a bound value to true only when it is a string with at least one character that is not
 * white space; converting back throws.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// True when the text holds more than white space.
    /// </summary>
    public class TextLengthToBool : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The as cast yields null for any non-string value, so such values give false.
            return !string.IsNullOrWhiteSpace(value as string);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
