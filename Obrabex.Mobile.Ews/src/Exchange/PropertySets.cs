/*
 * Fixed EWS property sets that decide how much data each request loads. Most item sets start from
 * the id-only base and add named properties. The folder sets list folder properties directly.
 */
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    static class PropertySets
    {
        /// <summary>
        /// This extended property is named by a numeric tag and read as binary. Both Preview and
        /// Full request it, so list rows and full messages carry it.
        /// </summary>
        public static readonly ExtendedPropertyDefinition ReportTag = new(49, MapiPropertyType.Binary);

        /// <summary>
        /// Used for message lists: headers, flags, sender, To recipients and the preview text,
        /// without any body.
        /// </summary>
        public static readonly PropertySet Preview = new(BasePropertySet.IdOnly, new PropertyDefinitionBase[]
            {
                ItemSchema.Subject,
                ItemSchema.DateTimeReceived,
                EmailMessageSchema.IsRead,
                ItemSchema.IsDraft,
                ItemSchema.Importance,
                ItemSchema.Preview,
                ItemSchema.Attachments,
                EmailMessageSchema.Sender,
                EmailMessageSchema.ToRecipients,
                ItemSchema.Attachments,
                ItemSchema.InReplyTo,
                ItemSchema.InternetMessageHeaders,
                ItemSchema.ItemClass,
                ReportTag
            });

        /// <summary>
        /// Adds HTML and text bodies, plus Cc and Bcc recipients, to what list rows load.
        /// </summary>
        public static readonly PropertySet Full = new(BasePropertySet.IdOnly, new PropertyDefinitionBase[]
            {
                ItemSchema.Subject,
                ItemSchema.DateTimeReceived,
                ItemSchema.Importance,
                ItemSchema.Body,
                ItemSchema.TextBody,
                ItemSchema.Attachments,
                EmailMessageSchema.IsRead,
                ItemSchema.IsDraft,
                EmailMessageSchema.Sender,
                EmailMessageSchema.ToRecipients,
                EmailMessageSchema.CcRecipients,
                EmailMessageSchema.BccRecipients,
                ItemSchema.InternetMessageHeaders,
                ItemSchema.InReplyTo,
                ItemSchema.Preview,
                ItemSchema.ItemClass,
                ReportTag
            });

        /// <summary>
        /// Loads only the id and item class, to tell message kinds apart cheaply.
        /// </summary>
        public static readonly PropertySet ItemClassOnly = new(BasePropertySet.IdOnly, new PropertyDefinitionBase[]
            {
                ItemSchema.ItemClass
            });

        /// <summary>
        /// Everything needed to build a folder entry: name, parent, class, counts and the hidden
        /// flag.
        /// </summary>
        public static readonly PropertySet Folder = new()
            {
                FolderSchema.WellKnownFolderName,
                FolderSchema.DisplayName,
                FolderSchema.ParentFolderId,
                ExtendedPropertyDefinitions.IsHiddenProp,
                FolderSchema.FolderClass,
                FolderSchema.UnreadCount,
                FolderSchema.TotalCount,
                FolderSchema.ChildFolderCount
            };

        /// <summary>
        /// A smaller refresh set. It leaves out parent id, hidden flag and total count.
        /// </summary>
        public static readonly PropertySet FolderUpdate = new()
            {
                FolderSchema.FolderClass,
                FolderSchema.WellKnownFolderName,
                FolderSchema.DisplayName,
                FolderSchema.UnreadCount,
                FolderSchema.ChildFolderCount
            };
    }
}
