/*
 * Holds a mail message restored from the local cache, with fixed answers for media id and external
 * status and a helper that wires attachment resolvers.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class CachedMailMessage : IMailMessage
    {
        public CachedMailMessage()
        {
            Attachments = new List<IMailAttachment>();
        }

        public string Id { get; set; }

        /// <summary>
        /// Cached messages never have a media id.
        /// </summary>
        public string MediaId => null;

        /// <summary>
        /// Created empty in the constructor and has no setter, so callers add to this list rather
        /// than replace it.
        /// </summary>
        public IList<IMailAttachment> Attachments { get; }

        public string Subject { get; set; }

        public DateTime TimeUtc { get; set; }

        public MailRecipient Sender { get; set; }

        public MailRecipient[] To { get; set; }

        public MailRecipient[] Cc { get; set; }

        public MailRecipient[] Bcc { get; set; }
        
        public MessageBody MessageBody { get; set; }

        public string Preview { get; set; }

        public bool Read { get; set; }

        public MessageType MessageType { get; set; }

        public bool HasEncryptedFile { get; set; }

        public MessageClassification Classification { get; set; }

        /// <summary>
        /// Encryption is reported purely from the HasEncryptedFile flag.
        /// </summary>
        public bool IsEncrypted()
        {
            return HasEncryptedFile;
        }

        public bool IsExternal => false;

        public bool HasError { get; set; }

        /// <summary>
        /// Has no setter and is never assigned here, so it keeps its default value.
        /// </summary>
        public MessageRestrictions Restrictions { get; }

        public string ReportTag { get; set; }

        public void SetResolver(ICacheMailMessageAttachmentResolver resolver)
        {
            // Walks both regular and inline attachments, so MessageBody must be set before this
            // call or it throws. Only CachedMailAttachment instances receive the resolver; other
            // attachment types are skipped.
            foreach(var attachment in Attachments.Concat(MessageBody.InlineAttachments))
            {
                if(attachment is CachedMailAttachment cached)
                {
                    cached.Resolver = resolver;
                }
            }
        }
    }
}
