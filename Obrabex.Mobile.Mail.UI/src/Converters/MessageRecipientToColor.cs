using System;
using System.Globalization;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.UI.Extensions;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The badge colour of a recipient (a recipient, a recipient row or an access request), chosen
    /// from its display name as the message header does.
    /// </summary>
    public class MessageRecipientToColor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ColorChooser.GetColor(RecipientOf.Value(value)?.ToDisplayName());
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
