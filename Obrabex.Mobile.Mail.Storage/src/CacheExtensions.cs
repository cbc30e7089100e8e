/*
 * Converts mail messages, attachments, recipients and folders between the in-memory mail models
 * and the DBO records of the local cache, in both directions. A message becomes one DBOMailMessage
 * that holds its sender as JSON, its two bodies, and flat lists of recipients and attachments
 * keyed by the message id. Reading a message back splits those lists again by recipient type and
 * by the inline flag. Folder trees are converted recursively, and only the folder passed in can be
 * flagged as top level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Storage.models;
using Newtonsoft.Json;
using DboRecipientType = Obrabex.Mobile.Mail.Storage.models.RecipientType;

namespace Obrabex.Mobile.Mail.Storage
{
    public static class CacheExtensions
    {
        internal static DBOMailMessage ToDbo(this IMailMessage message, CachedState loadedState)
        {
            if (message == null) return null;

            // IsEncrypted is true when any attachment name ends in ".switch", ignoring case, and a
            // null name counts as empty: names "a.pdf" and "b.SWITCH" give true, while null
            // Attachments give false. The sender is stored as JSON text and the classification
            // only by its Id, and that is all FromDbo restores of them. loadedState is kept as its
            // int value.
            var dto = new DBOMailMessage
            {
                Id = message.Id,
                CachedState = (int)loadedState,
                IsDraft = message.MessageType == Obrabex.Mobile.Common.Models.MessageType.Draft,
                Preview = message.Preview,
                Read = message.Read,
                Sender = JsonConvert.SerializeObject(message.Sender),
                Subject = message.Subject,
                TimeUtc = message.TimeUtc,
                PlainTextBody = message.MessageBody?.PlainText,
                HtmlMessageBody = message.MessageBody?.Html,
                IsEncrypted = (message.Attachments?.Any(attachment => (attachment.Filename ?? "")
                    .EndsWith(".switch", StringComparison.OrdinalIgnoreCase))) ?? false,
                HasAttachments = message.Attachments?.Any() ?? false,
                Classification = message.Classification?.Id,
                Type = message.MessageType,
                ReportTag = message.ReportTag
            };
            // All three recipient lists go into the one Recipients collection, and each entry is
            // tagged with its type and the message id. FromDbo filters on that tag to rebuild To,
            // Cc and Bcc. A null list adds nothing.
            dto.Recipients.AddRange(message.To?.Select((r) => r.ToDbo(message.Id, DboRecipientType.To)) ?? Array.Empty<DBOMailRecipient>());
            dto.Recipients.AddRange(message.Cc?.Select((r) => r.ToDbo(message.Id, DboRecipientType.Cc)) ?? Array.Empty<DBOMailRecipient>());
            dto.Recipients.AddRange(message.Bcc?.Select((r) => r.ToDbo(message.Id, DboRecipientType.Bcc)) ?? Array.Empty<DBOMailRecipient>());
            // Inline and regular attachments are stored together and are told apart only by
            // IsInline.
            dto.Attachments.AddRange(message.Attachments?.Select(x => x.ToDbo(message.Id)) ?? Array.Empty<DBOAttachment>());

            return dto;
        }

        internal static DBOAttachment ToDbo(this IMailAttachment attachment, string messageId)
            => new()
            {
                EwsItemId = attachment.Id,
                Filename = attachment.Filename,
                IsInline = attachment.Inline,
                Size = attachment.Size,
                MessageId = messageId
            };

        /// <summary>
        /// The type defaults to To when none is given, and a null recipient maps to null.
        /// </summary>
        internal static DBOMailRecipient? ToDbo(this MailRecipient? recipient, string messageId, DboRecipientType type = DboRecipientType.To)
            => recipient == null ? null : new DBOMailRecipient
            {
                MessageId = messageId,
                Address = recipient.Address,
                DisplayName = recipient.DisplayName,
                RecipientType = type
            };

        internal static CachedMailMessage? FromDbo(this DBOMailMessage message)
        {
            if (message == null) return null;

            // A null Sender column becomes a recipient with an empty address and name rather than
            // null. Classification is always a new MessageClassification, even when the stored Id
            // is null.
            var cached = new CachedMailMessage
            {
                Id = message.Id,
                MessageType = message.Type,
                Preview = message.Preview,
                Read = message.Read,
                Sender = message.Sender != null ? JsonConvert.DeserializeObject<MailRecipient>(message.Sender) : new MailRecipient(string.Empty, string.Empty),
                Subject = message.Subject,
                MessageBody = new MessageBody(message.PlainTextBody, message.HtmlMessageBody),
                TimeUtc = message.TimeUtc,
                HasEncryptedFile = message.IsEncrypted,
                To = message.Recipients.Where(r => r.RecipientType == DboRecipientType.To).Select(FromDbo).ToArray(),
                Cc = message.Recipients.Where(r => r.RecipientType == DboRecipientType.Cc).Select(FromDbo).ToArray(),
                Bcc = message.Recipients.Where(r => r.RecipientType == DboRecipientType.Bcc).Select(FromDbo).ToArray(),
                Classification = new MessageClassification {Id = message.Classification},
                ReportTag = message.ReportTag
            };
            // Attachments are split on IsInline: regular ones go to Attachments and inline ones go
            // to the body's InlineAttachments, which reverses the merge made in ToDbo.
            cached.Attachments.AddRange(message.Attachments.Where(x => !x.IsInline).Select(x => x.FromDbo(message.Id)));
            cached.MessageBody.InlineAttachments.AddRange(message.Attachments.Where(x => x.IsInline).Select(x => x.FromDbo(message.Id)));

            return cached;
        }

        static IMailAttachment FromDbo(this DBOAttachment attachment, string messageId) => new CachedMailAttachment(messageId, attachment.EwsItemId, attachment.Filename, attachment.Size, attachment.IsInline);

        /// <summary>
        /// Recipients are rebuilt from the address and display name only, with false as the third
        /// Create argument.
        /// </summary>
        static MailRecipient? FromDbo(this DBOMailRecipient? recipient) => recipient == null ? null : MailRecipient.Create(recipient.Address, recipient.DisplayName, false);

        /// <summary>
        /// Copies only the folder's own fields. Unlike ToDboCached, it does not convert
        /// sub-folders.
        /// </summary>
        internal static async Task<DBOFolder> ToDbo(this IMailboxFolder folder, bool isTopLevel)
        {
            var dto = new DBOFolder
            {
                Id = folder.Id,
                DisplayName = folder.DisplayName,
                Type = (int)folder.Type,
                UnreadCount = folder.UnreadCount,
                IsTopLevel = isTopLevel,
                HasSubFolders = folder.HasSubFolders,
                IsExpanded = folder.IsExpanded
            };

            return dto;
        }

        /// <summary>
        /// Recurses depth first, and every descendant is converted with isTopLevel false, so only
        /// the folder passed in can carry true. A root with two children that each hold one child
        /// gives four nested DBOFolder records.
        /// </summary>
        internal static DBOFolder ToDboCached(this CachedMailboxFolder folder, bool isTopLevel)
        {
            var subFolders = folder.SubFolders;
            var dbFolders = new List<DBOFolder>(subFolders.Count());

            foreach (var subFolder in subFolders)
                dbFolders.Add(ToDboCached(subFolder, false));

            var dto = new DBOFolder
            {
                Id = folder.Id,
                DisplayName = folder.DisplayName,
                Type = (int)folder.Type,
                UnreadCount = folder.UnreadCount,
                SubFolders = dbFolders,
                IsTopLevel = isTopLevel,
                HasSubFolders = folder.HasSubFolders,
                IsExpanded = folder.IsExpanded
            };

            return dto;
        }

         /// <summary>
         /// Rebuilds the folder tree recursively. Null SubFolders give an empty list rather than
         /// null, and the list capacity is set to the stored count up front. The int Type is cast
         /// back to MailboxFolderType, which mirrors the cast in the ToDbo methods.
         /// </summary>
         internal static CachedMailboxFolder? FromDBO(this DBOFolder folder)
        {
            if (folder == null)
                return null;

            var list = new List<CachedMailboxFolder>();

            if (folder.SubFolders != null)
            {
                list.Capacity = folder.SubFolders.Count;

                foreach (var subFolder in folder.SubFolders)
                    list.Add(subFolder.FromDBO());
            }

            return new(
                folder.Id,
                folder.DisplayName,
                list,
                folder.UnreadCount,
                (MailboxFolderType)folder.Type,
                folder.HasSubFolders,
                folder.IsExpanded);
        }
    }
}
