using System;
using System.Globalization;
using Obrabex.Mobile.Mail.UI.Controls;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// Hands the clicked attachment, not the event arguments, to the command.
    /// </summary>
    public class AttachmentClickEventToAttachmentConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (value as AttachmentClickedEventArgs)?.Attachment;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
