/*
 * Stores durable requests in an Akavache blob cache under keys built from their request id, and
 * reads them back. Reads that return requests rebuild any whose RequestTypeName names a type other
 * than DurableRequest as a DurableRequest<T> of that type. They then copy the request's id,
 * request time, tag and retry count onto its callback. GetNextProcessableRequest picks one idle
 * request whose NextActive time has passed, and ResetActiveRequests clears the Active flag on
 * stored requests. DeleteRequest and SaveRequest flush the cache after writing.
 */
namespace Obrabex.Mobile.Mail.Storage.Services
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading.Tasks;
    using Akavache;
    using Mobile.Mail.Common.Models;
    using Newtonsoft.Json.Linq;

    public static class CacheExtensions
    {
        private static readonly string KeyPrefix = "dr://";

        public static async Task DeleteRequest(this IBlobCache cache, Guid requestId)
        {
            await cache.Invalidate(CreateKey(requestId));
            await cache.Flush();
        }

        public static async Task<DurableRequest> GetNextProcessableRequest(this IBlobCache cache)
        {
            var requests = await cache.GetAllObjects<DurableRequest>();
            // Only idle requests whose NextActive is already past are eligible, and the result is
            // null when none are. The lowest RetryCount wins first, then the oldest RequestedOn.
            // For example, a due request with 0 retries is chosen over an older one with 2
            // retries.
            var request = requests.Where(r => !r.Active && r.NextActive < DateTime.UtcNow).OrderBy(r => r.RetryCount).ThenBy(r => r.RequestedOn).FirstOrDefault();

            if (request != null)
            {
                if (request.RequestTypeName != null && request.RequestTypeName != typeof(DurableRequest).FullName)
                {
                    // Inflate generic type
                    request = InflateDurableRequest(request);
                }
                if (request.Callback != null)
                {
                    UpdateCallback(request);
                }
            }

            return request;
        }

        public static async Task<DurableRequest> GetRequest(this IBlobCache cache, Guid requestId)
        {
            var request = await cache.GetObject<DurableRequest>(CreateKey(requestId));

            if (request != null)
            {
                if (request.RequestTypeName != null && request.RequestTypeName != typeof(DurableRequest).FullName)
                {
                    // Inflate generic type
                    request = InflateDurableRequest(request);
                }
                if (request.Callback != null)
                {
                    UpdateCallback(request);
                }
            }
            return request;
        }

        public static async Task<int> GetRequestCount(this IBlobCache cache)
        {
            var requests = await cache.GetAllObjects<DurableRequest>();
            return requests.Count();
        }

        public static async Task<IEnumerable<DurableRequest>> GetRequests(this IBlobCache cache)
        {
            var requests = await cache.GetAllObjects<DurableRequest>();

            if (requests != null && requests.Any())
            {
                // Inflated requests come first in the list, followed by the plain ones, so the
                // order returned by GetAllObjects is not kept.
                var list =
                    requests
                        .Where(r => r.RequestTypeName != null && r.RequestTypeName != typeof(DurableRequest).FullName)
                        .Select(InflateDurableRequest)
                        .Concat(requests.Where(r => r.RequestTypeName == null || r.RequestTypeName == typeof(DurableRequest).FullName))
                        .ToList();

                foreach (var r in list.Where(r => r.Callback != null))
                {
                    UpdateCallback(r);
                }

                return list;
            }

            return new List<DurableRequest>();
        }

        public static async Task<int> ResetActiveRequests(this IBlobCache cache)
        {
            var requests = await cache.GetAllObjects<DurableRequest>();
            // ToList takes a snapshot, so the returned count is the number of requests that were
            // active when the method started.
            var result = requests.Where(x => x.Active).ToList();

            if (result.Any())
            {
                foreach (var request in result)
                {
                    request.Active = false;
                    // Each reset request is written back under its own key. No Flush is done here,
                    // unlike SaveRequest and DeleteRequest.
                    await cache.InsertObject(CreateKey(request.RequestId), request);
                }
            }

            return result.Count();
        }

        public static async Task SaveRequest(this IBlobCache cache, DurableRequest request)
        {
            await cache.InsertObject(CreateKey(request.RequestId), request);
            await cache.Flush();
        }

        private static string CreateKey(Guid requestId)
        {
            return $"{KeyPrefix}{requestId}".ToUpperInvariant();
        }

        private static DurableRequest InflateDurableRequest(DurableRequest request)
        {
            // The type name and assembly name are joined into an assembly-qualified name. Because
            // of the true argument, a name that cannot be resolved throws instead of returning
            // null, and the calling read fails.
            var type = Type.GetType($"{request.RequestTypeName}, {request.RequestAssemblyName}", true);
            // Creates DurableRequest<T> for the resolved type and passes the stored request to its
            // constructor.
            var result = Activator.CreateInstance(typeof(DurableRequest<>).MakeGenericType(type), request) as DurableRequest;
            return result;
        }

        /// <summary>
        /// Changes the existing callback object in place, so callers see the updated values through
        /// the request they hold.
        /// </summary>
        private static void UpdateCallback(this DurableRequest request)
        {
            request.Callback.RequestId = request.RequestId;
            request.Callback.RequestedOn = request.RequestedOn;
            request.Callback.Tag = request.Tag;
            request.Callback.RetryCount = request.RetryCount;
        }
    }
}
