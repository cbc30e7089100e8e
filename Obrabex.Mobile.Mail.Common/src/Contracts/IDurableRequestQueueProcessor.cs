/*
 * Declares queue processing: an initialization step reporting success, then a cancellable pass
 * returning an integer.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDurableRequestQueueProcessor
    {
        Task<bool> Initialize();
        Task<int> ProcessQueue(CancellationToken cancellationToken);
    }
}
