/*
 * A single asynchronous operation that syncs the outbox and returns no result.
 */
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IOutboxSyncService
    {
        Task Sync();
    }
}
