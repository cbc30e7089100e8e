/*
 * Picks the processor for a durable request by matching its concrete generic type. Delete, mark-as
 * and move requests each get their own processor, and all of them share the one Exchange
 * operations instance given to the factory. Any other request type, and null, falls to the default
 * branch and throws NotSupportedException, so each new operation type needs a case here.
 */
using System;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Services.DurableRequests
{
    public class DurableRequestProcessorFactory : IDurableRequestProcessorFactory
    {
        private readonly IExchangeOperations _exchangeOperations;

        public DurableRequestProcessorFactory(IExchangeOperations exchangeOperations)
        {
            _exchangeOperations = exchangeOperations;
        }

        public IDurableRequestProcessor GetRequestProcessor(IDurableRequest request)
        {
            switch (request)
            {
                case DurableRequest<DeleteOperationData> deleteRequest:
                    return new DeleteDurableRequestProcessor(deleteRequest, _exchangeOperations);
                case DurableRequest<MarkAsOperationData> markAsRequest:
                    return new MarkAsDurableRequestProcessor(markAsRequest, _exchangeOperations);
                case DurableRequest<MoveOperationData> moveRequest:
                    return new MoveDurableRequestProcessor(moveRequest, _exchangeOperations);
                default:
                    throw new NotSupportedException("No processor registered");
            }
        }
    }
}
