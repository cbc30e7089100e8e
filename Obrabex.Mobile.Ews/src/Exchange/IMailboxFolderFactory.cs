/*
 * Builds mailbox folder objects from three sources: cached folder records, live EWS Folder
 * objects, or folder info. Each has a plain variant and an updatable variant.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
    public interface IMailboxFolderFactory
    {
        IMailboxFolder CreateFolder(CachedMailboxFolder folder);
        /// <summary>
        /// With mapProperties false, the caller gets a folder holding only the basic folder info,
        /// without the extra properties taken from the EWS folder.
        /// </summary>
        IMailboxFolder CreateFolder(Folder folder, bool mapProperties = true);

        IUpdatableMailboxFolder CreateUpdatableFolder(CachedMailboxFolder folder);
        IUpdatableMailboxFolder CreateUpdatableFolder(Folder folder, bool mapProperties = true);
        IUpdatableMailboxFolder CreateUpdatableFolder(IFolderInfo folderInfo);
    }
}
