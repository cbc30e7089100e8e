/*
 * Settable mail message used wherever a message is built in code or read back from JSON. It
 * counts as encrypted when one of its attachments is a ".switch" package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Common.Models
{
    public class MailMessage : IMailMessage
    {
        public string Id { get; set; }
        public string MediaId { get; set; }
        public string Subject { get; set; }
        public string Preview { get; set; }
        public bool Read { get; set; }
        public MessageType MessageType { get; set; }
        public DateTime TimeUtc { get; set; }
        public MailRecipient Sender { get; set; }
        public MailRecipient[] To { get; set; }
        public MailRecipient[] Cc { get; set; }
        public MailRecipient[] Bcc { get; set; }
        public IList<IMailAttachment> Attachments { get; } = new List<IMailAttachment>();
        public MessageBody MessageBody { get; set; }
        public MessageClassification Classification { get; set; }
        public bool IsExternal { get; set; }
        public bool HasError { get; set; }
        public MessageRestrictions Restrictions { get; set; }
        public string ReportTag { get; set; }

        public bool IsEncrypted()
        {
            return Attachments.Any(x => x.Filename?.EndsWith(".switch", StringComparison.OrdinalIgnoreCase) == true);
        }
    }
}
