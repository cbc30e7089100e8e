/*
 * Turns a message body, or a string, into HTML text for a web view: the body's HTML is preferred,
 * and otherwise its plain text is escaped; one-way only.
 */
using System;
using System.Globalization;
using System.Net;
using Obrabex.Mobile.Common.Models;
using Xamarin.Forms;

namespace Obrabex.Mobile.Mail.UI.Converters
{
    /// <summary>
    /// The HTML that a message view shows: the body's HTML, or its plain text escaped with the line
    /// breaks kept.
    /// </summary>
    public class MessageBodyToHtmlContent : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value)
            {
                // Case order matters: this guarded case comes first, so a body whose Html is null
                // or empty falls through to the plain-text case.
                case MessageBody body when !string.IsNullOrEmpty(body.Html):
                    return body.Html;
                case MessageBody body:
                    return FromPlainText(body.PlainText);
                // A bare string is passed on as it is, without escaping.
                case string text:
                    return text;
                default:
                    return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        private static string FromPlainText(string text)
        {
            // Escapes first so that tags in the text show literally, then folds "\r\n" to "\n" so
            // each break yields one <br/>: "a < b\r\nc" becomes "a &lt; b<br/>c".
            return WebUtility.HtmlEncode(text ?? string.Empty).Replace("\r\n", "\n").Replace("\n", "<br/>");
        }
    }
}
