/*
 * Names one folder and carries its item changes. The list starts empty and is filled after
 * construction, since only its getter is exposed.
 */
using System.Collections.Generic;

namespace Obrabex.Mobile.Mail.Common.Messaging
{
    public class FolderChangeEventPayload
    {
        public FolderChangeEventPayload(string folderId)
        {
            FolderId = folderId;
        }

        public string FolderId { get; }

        public List<ItemChangeMessage> Changes { get; } = new List<ItemChangeMessage>();
    }
}
