/*
 * Runs one queued operation and returns the callback that records its outcome.
 */
using Obrabex.Mobile.Mail.Common.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public interface IDurableRequestProcessor
    {
        Task<DurableRequestCallback> Invoke(CancellationToken cancellationToken);
    }
}
