using System;
using System.Globalization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// True becomes false and false true, both ways; a value that is not a bool gives true.
    /// </summary>
    public class BoolNegateConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Convert(value, targetType, parameter, culture);
        }
    }
}
