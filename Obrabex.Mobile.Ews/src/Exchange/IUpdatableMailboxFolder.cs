using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Ews.Exchange
{
    /// <summary>
    /// A server folder with a local cache of its messages and sub folders.
    /// </summary>
    public interface IUpdatableMailboxFolder : IMailboxFolder
    {
        IFolderCache FolderCache { get; }

        Task UpdateCachedSubFolders(IFolderInfo folderInfo = null);
    }
}
