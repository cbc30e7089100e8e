/*
 * The text of a message as plain text and/or HTML, with the inline attachments the HTML refers
 * to by content id.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Common.Models
{
    public class MessageBody
    {
        public MessageBody(string plainText, string html)
        {
            PlainText = plainText;
            Html = html;
        }

        public static MessageBody CreateFromPlainText(string plainText)
        {
            return new MessageBody(plainText, null);
        }

        public string PlainText { get; }
        public string Html { get; }
        public IList<IMailAttachment> InlineAttachments { get; } = new List<IMailAttachment>();
    }
}
