/*
 * Keeps durable requests in a blob cache fetched lazily from the factory and moves them through a
 * retry cycle. AddRequest saves an inactive request with NextActive set to its creation time. Next
 * takes the next processable request, marks it active, stamps the attempt and bumps RetryCount
 * before saving. ReactivateRequest makes it inactive again with a due time that grows with
 * RetryCount, capped at two hours. ResetCache replaces the lazy cache after the factory resets.
 */
namespace Obrabex.Mobile.Mail.Storage.Services
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Threading.Tasks;

	using Common.Contracts;
	using Common.Models;

	using Akavache;

	public class DurableRequestStore : IDurableRequestStore
	{
		private readonly IBlobCacheFactory _cacheFactory;
		/// <summary>
		/// Not readonly: ResetCache swaps in a new Lazy so that the next use fetches a cache from
		/// the factory.
		/// </summary>
		private Lazy<IBlobCache> _blobCache;
		private readonly TimeSpan _defaultInactivityPeriod;
		/// <summary>
		/// Upper bound on the back-off computed in ReactivateRequest.
		/// </summary>
		private readonly TimeSpan _maxInactivityPeriod = TimeSpan.FromHours(2);
		private const int MaxTagLength = 50;


		/// <summary>
		/// inactivitySeconds is the back-off step per retry; with the default 300, each retry adds
		/// five minutes.
		/// </summary>
		public DurableRequestStore(IBlobCacheFactory cacheFactory, int inactivitySeconds = 300)
		{
			_cacheFactory = cacheFactory;
			_blobCache = new Lazy<IBlobCache>(_cacheFactory.GetCache);
			_defaultInactivityPeriod = TimeSpan.FromSeconds(inactivitySeconds);
		}



		public async Task DeleteRequest(Guid requestId)
		{
			await _blobCache.Value.DeleteRequest(requestId);
		}

		public async Task<DurableRequest> GetRequest(Guid requestId)
		{
			return await _blobCache.Value.GetRequest(requestId);
		}

		public async Task<IEnumerable<DurableRequest>> GetRequests()
		{
			return await _blobCache.Value.GetRequests();
		}

		public Task<int> GetRequestCount()
		{
			return _blobCache.Value.GetRequestCount();
		}

		/// <summary>
		/// Returns null when nothing is processable. The RetryCount incremented here is what
		/// ReactivateRequest later multiplies.
		/// </summary>
		public async Task<DurableRequest> Next()
		{
			var request = await _blobCache.Value.GetNextProcessableRequest();
			if (request == null)
			{
				return null;
			}

			request.Active = true;
			request.LastAttempted = DateTime.UtcNow;
			request.RetryCount++;

			await _blobCache.Value.SaveRequest(request);

			return request;
		}

		public async Task<IDurableRequestToken> AddRequest<T>(T data, string tag)
		{
			var now = DateTime.UtcNow;
			var request = new DurableRequest<T>()
			{
				Active = false,
				RequestId = Guid.NewGuid(),
				Tag = string.IsNullOrWhiteSpace(tag) ? null : tag.Length > MaxTagLength ? tag.Substring(0, MaxTagLength) : tag,
				RequestData = data,
				NextActive = now,
				RequestedOn = now,
				RetryCount = 0
			};

			await _blobCache.Value.SaveRequest(request);

			return request;
		}

		public async Task<bool> RequestExists(Guid requestId)
		{
			// A missing request gives false whether the lookup returns null or throws
			// KeyNotFoundException; other exceptions propagate.
			try
			{
				var request = await _blobCache.Value.GetRequest(requestId);
				return request != null;
			}
			catch (KeyNotFoundException)
			{
				return false;
			}
		}

		public async Task ReactivateRequest(DurableRequest request, DateTimeOffset? nextActive = null)
		{
			request.Active = false;

			if (nextActive.HasValue)
			{
				request.NextActive = nextActive.Value.UtcDateTime;
			}
			else
			{
				// Example: 300 seconds × RetryCount 3 = 900 seconds. From RetryCount 24 (7200
				// seconds) the two-hour cap applies, and RetryCount 0 makes the request due now.
				var calculateInactivityPeriodInSeconds = (_defaultInactivityPeriod.TotalSeconds) * request.RetryCount;

				// use the maximum inactivity period if this value is greater.
				request.NextActive = (_maxInactivityPeriod.TotalSeconds <= calculateInactivityPeriodInSeconds)
												? DateTimeOffset.UtcNow.Add(_maxInactivityPeriod).UtcDateTime
												: DateTimeOffset.UtcNow.AddSeconds(calculateInactivityPeriodInSeconds).UtcDateTime;
			}

			await _blobCache.Value.SaveRequest(request);
		}

		public Task<int> ResetActiveRequests()
		{
			return _blobCache.Value.ResetActiveRequests();
		}

		public async Task UpdateRequest(DurableRequest request)
		{
			await _blobCache.Value.SaveRequest(request);
		}

		public async Task UpdateRelatedRequests<T>(Guid currentRequestId, string[] applicableTags, Func<T, bool> comparer, Action<T> updateAction)
		{
			var requests = await _blobCache.Value.GetRequests();
			// Considers only requests tagged with one of applicableTags, excluding the current one
			// and any whose callback is flagged Failed.
			var queryRequests = requests.Where(r => applicableTags.Any(a => a == r.Tag) &&
														  r.RequestId != currentRequestId &&
														  (r.Callback == null ||
														   !r.Callback.Status.HasFlag(DurableRequestCallbackStatus.Failed)));
			foreach (var item in queryRequests)
			{
				if (item.Data is T payload)
				{
					if (comparer(payload))
					{
						// The payload is changed in place, then the whole request is saved again.
						updateAction(payload);
						await _blobCache.Value.SaveRequest(item);							
					}
				}
			}		
		}

		public void ResetCache()
		{
			// The factory resets first, so the new Lazy asks it for a cache only after the reset.
			_cacheFactory.ResetCache();
			_blobCache = new Lazy<IBlobCache>(_cacheFactory.GetCache);
		}
	}
}
