/*
 * Declares one background sync pass; the flag chooses whether new messages are fetched.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IBackgroundSyncService
    {
        Task<BackgroundSyncResult> PerformSync(bool fetchNewMessages);
    }
}
