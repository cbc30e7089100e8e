/*
 * Chooses the processor that will run a given durable request.
 */
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public interface IDurableRequestProcessorFactory
    {
        IDurableRequestProcessor GetRequestProcessor(IDurableRequest request);
    }
}
