/*
 * Declares persistent storage for durable requests keyed by Guid. AddRequest stores a typed
 * payload under a tag and returns a token; Next, GetRequest and GetRequests read requests back,
 * while UpdateRequest, ReactivateRequest, ResetActiveRequests and DeleteRequest change or remove
 * them.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDurableRequestStore
    {
        Task DeleteRequest(Guid requestId);
        Task<DurableRequest> GetRequest(Guid requestId);
        Task<int> GetRequestCount();
        Task<IEnumerable<DurableRequest>> GetRequests();
        Task<DurableRequest> Next();
        Task<IDurableRequestToken> AddRequest<T>(T data, string tag);
        Task ReactivateRequest(DurableRequest request, DateTimeOffset? nextActive = null);        
        Task<bool> RequestExists(Guid requestId);
        Task<int> ResetActiveRequests();
        Task UpdateRequest(DurableRequest request);
        /// <summary>
        /// The payload type T is supplied by the caller; comparer selects which payloads
        /// updateAction is applied to, limited by the given tags.
        /// </summary>
        Task UpdateRelatedRequests<T>(Guid currentRequestId, string[] applicableTags, Func<T, bool> comparer, Action<T> updateAction);

        void ResetCache();
    }
}
