/*
 * Converts Exchange Web Services objects into the app's mail models and back: items into
 * IMailMessage, item changes into CacheSync entries, folders into IFolderInfo and folder types,
 * and delete modes in both directions. Mail conversion reads optional properties with
 * TryGetProperty, so it accepts items loaded with any property set and leaves absent values at
 * their defaults. AddAttachments and UpdateUnreadCount make their own server calls, the first
 * through the EWS item and the second through IExchangeOperations, before they write onto the
 * object they were given. Folder filtering keeps only visible mail folders that are outside a
 * fixed list of system folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;
using WellKnownFolderName = Microsoft.Exchange.WebServices.Data.WellKnownFolderName;
using MessageBody = Microsoft.Exchange.WebServices.Data.MessageBody;
using MailMessageBody = Obrabex.Mobile.Common.Models.MessageBody;
using Task = System.Threading.Tasks.Task;

namespace Obrabex.Mobile.Ews
{
    public static class Extensions
    {
        /// <summary>
        /// An appointment becomes a message with only its id set. An EmailMessage, or any type
        /// derived from it, goes to the full conversion, and every other item type throws
        /// NotSupportedException.
        /// </summary>
        public static IMailMessage ToMailMessage(this Item item)
        {
            switch (item)
            {
                case Appointment i:
                    return new MailMessage
                    {
                        Id = i.Id.UniqueId
                    };
                case EmailMessage message:
                    return message.ToMailMessage();
                default:
                    throw new NotSupportedException($"EWS Item Type not supported. type:[{item.GetType()}]");
            }
        }

        public static async Task AddAttachments(this IMailMessage mailMessage, EmailMessage ewsMessage, IFolderCache folderCache)
        {
            var psPropSet = new PropertySet(BasePropertySet.IdOnly);
            psPropSet.Add(ItemSchema.Attachments);
            psPropSet.Add(ItemSchema.InReplyTo);
            // The Attachments read below come from this load, which asks the server for the id,
            // the attachments and InReplyTo only.
            await ewsMessage.Load(psPropSet);

            // Inline attachments go to the body's InlineAttachments and all others go to
            // Attachments, so each attachment ends up in exactly one list.
            foreach (FileAttachment fileAttachment in ewsMessage.Attachments
                .Where(e => e.IsInline))
            {
                mailMessage.MessageBody.InlineAttachments.Add(new EwsMailAttachment(fileAttachment, folderCache));
            }

            foreach (var attachment in ewsMessage.Attachments
                .Where(e => !e.IsInline))
            {
                mailMessage.Attachments.Add(new EwsMailAttachment(attachment, folderCache));
            }
        }

        public static IMailMessage ToMailMessage(this EmailMessage item)
        {
            // A missing receive time becomes DateTime.MinValue instead of failing. Id, Subject,
            // IsRead and IsDraft below are read directly, so they must have been loaded.
            if (!item.TryGetProperty(ItemSchema.DateTimeReceived, out DateTime receivedTimeStamp))
            {
                receivedTimeStamp = DateTime.MinValue;
            }

            // IsDraft is a nullable bool, so only true makes a draft; false and null both give
            // Received.
            var mailMessage = new MailMessage
            {
                Id = item.Id.UniqueId,
                Subject = item.Subject,
                TimeUtc = receivedTimeStamp,
                Read = item.IsRead,
                MessageType = item.IsDraft == true ? MessageType.New_Draft : MessageType.Received,
            };

            // Drafts get no Sender, even when the server reports one.
            if (item.Sender != null && mailMessage.MessageType != MessageType.New_Draft)
            {
                mailMessage.Sender = MailRecipient.Create(item.Sender.Address, item.Sender.Name, false);
            }

            if (item.TryGetProperty(ItemSchema.Preview, out string preview))
            {
                mailMessage.Preview = preview;
            }

            if (item.TryGetProperty(EmailMessageSchema.ToRecipients, out EmailAddressCollection toRecipients))
            {
                mailMessage.To = toRecipients.Select(r => MailRecipient.Create(r.Address, r.Name, false)).ToArray();
            }

            if (item.TryGetProperty(EmailMessageSchema.CcRecipients, out EmailAddressCollection ccRecipients))
            {
                mailMessage.Cc = ccRecipients.Select(r => MailRecipient.Create(r.Address, r.Name, false)).ToArray();
            }

            if (item.TryGetProperty(EmailMessageSchema.BccRecipients, out EmailAddressCollection bccRecipients))
            {
                mailMessage.Bcc = bccRecipients.Select(r => MailRecipient.Create(r.Address, r.Name, false)).ToArray();
            }

            if (item.TryGetProperty(ItemSchema.InternetMessageHeaders, out InternetMessageHeaderCollection headers))
            {
                // Header names are compared without regard to case and the first match wins; only
                // its value is kept, as the classification Id.
                var classificationHeader = headers?.FirstOrDefault(x =>
                    string.Equals("x-draft-classification", x.Name, StringComparison.OrdinalIgnoreCase));

                if (classificationHeader != null)
                {
                    mailMessage.Classification = new MessageClassification
                    {
                        Id = classificationHeader.Value,
                    };
                }
            }

            string htmlBody = null;
            string textBody = null;

            // An HTML body fills only htmlBody, and any other body type fills only textBody.
            if (item.TryGetProperty(ItemSchema.Body, out MessageBody body))
            {
                if (body.BodyType == BodyType.HTML)
                {
                    htmlBody = body.Text;
                }
                else
                {
                    textBody = body.Text;
                }
            }

            // When the body was HTML, missing or had empty text, the separate TextBody property is
            // tried, so an HTML message can end up with both forms.
            if (string.IsNullOrEmpty(textBody))
            {
                if (item.TryGetProperty(ItemSchema.TextBody, out TextBody text))
                {
                    textBody = text.Text;
                }
            }

            // Absent bodies become empty strings, so MessageBody never receives null for either
            // form.
            mailMessage.MessageBody = new MailMessageBody(textBody ?? string.Empty, htmlBody ?? string.Empty);

            // ReportTag is read only for approval requests, and only when the property holds a
            // byte array, which is decoded with the platform's default encoding.
            if (item.IsGatewayRequest() && item.ExtendedProperties != null)
            {
                var reportProp = item.ExtendedProperties.FirstOrDefault(p => p.PropertyDefinition == PropertySets.ReportTag);
                if (reportProp?.Value is byte[] val)
                {
                    mailMessage.ReportTag = Encoding.Default.GetString(val);
                }
            }

            return mailMessage;
        }

        public static EmailAddress ToEwsAddress(this MailRecipient recipient)
        {
            return new EmailAddress(recipient.DisplayName, recipient.Address);
        }

        /// <summary>
        /// Create carries the item's received time and so needs change.Item to be loaded.
        /// ReadFlagChange carries the new read state, Delete and Update carry only the id, and any
        /// other change type throws.
        /// </summary>
        public static CacheSync ToCacheSync(this ItemChange change)
        {
            var ewsId = change.ItemId.UniqueId;

            switch (change.ChangeType)
            {
                case ChangeType.Create:
                    return new CacheSync(ewsId, CacheSyncAction.Create)
                    {
                        TimeUtc = change.Item.DateTimeReceived
                    };
                case ChangeType.Delete:
                    return new CacheSync(ewsId, CacheSyncAction.Delete);
                case ChangeType.ReadFlagChange:
                    return new CacheSync(ewsId, CacheSyncAction.ReadFlagChange)
                    {
                        IsRead = change.IsRead
                    };
                case ChangeType.Update:
                    return new CacheSync(ewsId, CacheSyncAction.Update);
                default:
                    throw new NotSupportedException("Change type not supported: " + change.ChangeType);
            }
        }

        /// <summary>
        /// Returns the newest Created, Deleted or Moved event if there is one, and otherwise the
        /// newest event of any type; null or empty input gives null. Example: with Modified at
        /// 10:05 and Created at 10:00 the result is the Created event, because the loop first keeps
        /// the Modified event as a fallback and then stops at the older Created one. Events with
        /// equal times keep their input order, since OrderByDescending is stable.
        /// </summary>
        public static ItemChangeNotification GetLastEvent(this IEnumerable<ItemChangeNotification> events)
        {
            ItemChangeNotification result = null;
            foreach (var nextEvent in (events ?? Array.Empty<ItemChangeNotification>()).OrderByDescending(x => x.TimeStampUtc))
            {
                if (nextEvent.EventType == Microsoft.Exchange.WebServices.Data.EventType.Created ||
                    nextEvent.EventType == Microsoft.Exchange.WebServices.Data.EventType.Deleted ||
                    nextEvent.EventType == Microsoft.Exchange.WebServices.Data.EventType.Moved)
                {
                    result = nextEvent;
                    break;
                }

                result = result ?? nextEvent;
            }

            return result;
        }

        public static bool IsGatewayRequest(this Item item)
        {
            // Matches the item class exactly and with case; a null item gives false.
            return item?.ItemClass == "IPM.Note.Microsoft.Approval.Request";
        }

        /// <summary>
        /// A one-to-one mapping that mirrors FromInternal; any value outside the three named modes
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public static ObrabexDeleteMode ToInternal(this DeleteMode deleteMode)
        {
            switch (deleteMode)
            {
                case DeleteMode.HardDelete:
                    return ObrabexDeleteMode.HardDelete;
                case DeleteMode.MoveToDeletedItems:
                    return ObrabexDeleteMode.MoveToDeletedItems;
                case DeleteMode.SoftDelete:
                    return ObrabexDeleteMode.SoftDelete;
                default:
                    throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
            }
        }

        public static DeleteMode FromInternal(this ObrabexDeleteMode deleteMode)
        {
            switch (deleteMode)
            {
                case ObrabexDeleteMode.HardDelete:
                    return DeleteMode.HardDelete;
                case ObrabexDeleteMode.MoveToDeletedItems:
                    return DeleteMode.MoveToDeletedItems;
                case ObrabexDeleteMode.SoftDelete:
                    return DeleteMode.SoftDelete;
                default:
                    throw new ArgumentOutOfRangeException(nameof(deleteMode), deleteMode, null);
            }
        }

        public static IEnumerable<Folder> FilterMessageFolders(this IEnumerable<Folder> folders)
        {
            // Lazy: each folder is tested only when the result is enumerated.
            return folders.Where(IsMessageFolder);
        }

        public static bool IsMessageFolder(this Folder folder)
        {
            // The class must equal IPF.Note, ignoring case, so a folder with no class and any
            // longer class that merely starts with IPF.Note are both rejected.
            var isMessageFolder = folder.FolderClass?.Equals("IPF.Note", StringComparison.OrdinalIgnoreCase) ?? false;

            if (!isMessageFolder || folder.ExtendedProperties.IsHidden())
            {
                return false;
            }

            // The well-known name is compared only when the server reported it as a string;
            // folders without one pass.
            if (!string.IsNullOrEmpty(folder.WellKnownFolderNameAsString))
            {
                if (folder.WellKnownFolderName == WellKnownFolderName.RecipientCache ||
                    folder.WellKnownFolderName == WellKnownFolderName.QuickContacts ||
                    folder.WellKnownFolderName == WellKnownFolderName.ConversationHistory ||
                    folder.WellKnownFolderName == WellKnownFolderName.ServerFailures ||
                    folder.WellKnownFolderName == WellKnownFolderName.Outbox)
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsHidden(this ExtendedPropertyCollection extendedProperties)
        {
            if (extendedProperties != null)
            {
                // The flag's value is cast straight to bool. A collection without the property, or
                // no collection at all, counts as visible.
                var isHiddenProp = extendedProperties.FirstOrDefault(p => p.PropertyDefinition.Equals(ExtendedPropertyDefinitions.IsHiddenProp));
                if (isHiddenProp != null)
                {
                    return (bool)isHiddenProp.Value;
                }
            }

            return false;
        }

        public static IFolderInfo ToFolderInfo(this Folder folder)
        {
            // Type comes from the well-known name only when one is reported and is Normal
            // otherwise; HasSubFolders is true for a child count of 1 or more.
            return new FolderInfo()
            {
                Id = folder.Id.UniqueId,
                DisplayName = folder.DisplayName,
                Type = !string.IsNullOrEmpty(folder.WellKnownFolderNameAsString) ? FromWellKnownName(folder.WellKnownFolderName) : MailboxFolderType.Normal,
                UnreadCount = folder.UnreadCount,
                HasSubFolders = folder.ChildFolderCount > 0,
            };
        }

        public static async Task<int?> UpdateUnreadCount(this IMailboxFolder folder, IExchangeOperations exchangeOperations, ILogger logger, int? count = null)
        {
            logger.LogInformation(EventCodes.SyncFolder, $"Updating Folder unread count Folder:[{folder.DisplayName}] Count:[{count ?? -1}]");

            // A count that is passed in is used as it is and saves a server call. Without one, the
            // folder is fetched with only its id and unread count. Either way the value is written
            // to folder.UnreadCount and returned, so the result is never null. The log line shows
            // -1 when no count was passed.
            if (count == null)
            {
                var unreadPropSet = new PropertySet(BasePropertySet.IdOnly);
                unreadPropSet.Add(FolderSchema.UnreadCount);
                var folder1 = await exchangeOperations.GetFolder(folder.Id, unreadPropSet);
                count = folder1.UnreadCount;
            }

            folder.UnreadCount = count.Value;

            return count;
        }

        private static MailboxFolderType FromWellKnownName(WellKnownFolderName? name)
        {
            // Null, and every name not listed below, gives Normal. Outbox maps here even though
            // IsMessageFolder filters Outbox folders out.
            if (!name.HasValue)
            {
                return MailboxFolderType.Normal;
            }

            switch (name)
            {
                case WellKnownFolderName.Inbox:
                    return MailboxFolderType.Inbox;
                case WellKnownFolderName.DeletedItems:
                    return MailboxFolderType.Deleted;
                case WellKnownFolderName.Drafts:
                    return MailboxFolderType.Drafts;
                case WellKnownFolderName.Outbox:
                    return MailboxFolderType.Outbox;
                case WellKnownFolderName.SentItems:
                    return MailboxFolderType.SentItems;
                case WellKnownFolderName.JunkEmail:
                    return MailboxFolderType.Junk;
                default:
                    return MailboxFolderType.Normal;
            }
        }
    }
}
