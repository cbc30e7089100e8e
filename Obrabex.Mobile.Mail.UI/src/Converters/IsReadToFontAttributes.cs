/*
 * Maps a message's read flag to the font weight of its row; one-way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// Unread messages are drawn bold (resource key BoldRead).
    /// </summary>
    public class IsReadToFontAttributes : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only a boxed true counts as read; null or any non-bool value draws the row bold, as
            // if unread.
            return value is bool isRead && isRead ? FontAttributes.None : FontAttributes.Bold;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
