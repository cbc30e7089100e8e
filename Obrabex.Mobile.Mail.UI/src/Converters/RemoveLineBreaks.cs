using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// Puts a message preview on one line: each run of line breaks becomes one space.
    /// </summary>
    public class RemoveLineBreaks : IValueConverter
    {
        private static readonly Regex LineBreaks = new Regex(@"[\r\n]+\s*");

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is string text ? LineBreaks.Replace(text, " ").Trim() : value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
