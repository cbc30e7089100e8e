using System;
using System.Globalization;
using Obrabex.Mobile.Mail.UI.Extensions;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The badge initials of a recipient (a recipient, a recipient row or an access request).
    /// </summary>
    public class MessageRecipientToInitials : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return RecipientOf.Value(value)?.ToInitials() ?? string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
