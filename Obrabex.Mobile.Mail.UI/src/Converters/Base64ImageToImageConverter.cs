/*
 * Decodes base64 text into bytes once per conversion and wraps them in an image source; one-way
 * only.
 */
using System;
using System.Globalization;
using System.IO;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// An image given as base64 text (a captcha) as an image source.
    /// </summary>
    public class Base64ImageToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (!(value is string base64) || string.IsNullOrEmpty(base64))
            {
                return null;
            }

            // Text that is not valid base64 makes FromBase64String throw a FormatException, which
            // this method does not catch.
            var bytes = System.Convert.FromBase64String(base64);
            // The factory builds a new stream over the same bytes on each call, so the image can
            // be read again.
            return ImageSource.FromStream(() => new MemoryStream(bytes));
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
