/*
 * Tests the durable request store over a JSON file blob cache in a temp folder. Requests come out
 * of Next once each, oldest first. A reactivated request stays inactive until its retry time,
 * which grows with the retry count up to two hours, and a retry time passed in replaces the
 * computed one. NewStore points BlobCache.UserAccount at the test's folder before building a store
 * with the default factory, so stores made in the same test read the same data.
 */
using System;
using System.Threading.Tasks;
using Akavache;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Storage.Services;
using Xunit;

namespace Obrabex.Mobile.Mail.Storage.Tests
{
    /// <summary>
    /// The payload of a queued request: it only has to round-trip through the store.
    /// </summary>
    public class MoveRequest
    {
        public string ItemId { get; set; }
    }

    // BlobCache.UserAccount is one for the process: only this class sets it (the tests of a class run one by one).
    public class DurableRequestStoreTests : TempFolderTest
    {
        /// <summary>
        /// Each call replaces the process-wide BlobCache.UserAccount with a new file cache over
        /// this test's folder.
        /// </summary>
        DurableRequestStore NewStore()
        {
            var factory = new BlobCacheFactory();
            BlobCache.UserAccount = new JsonFileBlobCache(Folder);
            return new DurableRequestStore(factory);
        }

        [Fact]
        public async Task DueRequestsAreHandedOutOnceAndAFailedOneWaitsItsRetryDelay()
        {
            var store = NewStore();
            var first = await store.AddRequest(new MoveRequest { ItemId = "a" }, "move");
            await store.AddRequest(new MoveRequest { ItemId = "b" }, "move");

            // Next hands out the oldest due request; after both have been handed out it returns
            // null.
            var next = await store.Next();
            Assert.Equal(first.RequestId, next.RequestId);
            Assert.Equal("a", Assert.IsType<DurableRequest<MoveRequest>>(next).RequestData.ItemId);
            Assert.Equal("b", ((DurableRequest<MoveRequest>)await store.Next()).RequestData.ItemId);
            Assert.Null(await store.Next());

            // Without a given time, reactivating puts the request aside until its retry delay has
            // passed, so Next finds nothing due.
            await store.ReactivateRequest(next);
            Assert.Null(await store.Next());
            // Reading through a new store shows the reactivation was written to the folder.
            var stored = await NewStore().GetRequest(first.RequestId);
            Assert.False(stored.Active);
            // For a new request the delay is 300 seconds; the lower bound leaves room for the time
            // the test takes.
            Assert.InRange(stored.NextActive, DateTime.UtcNow.AddSeconds(290), DateTime.UtcNow.AddSeconds(300));

            // At this point only "b" is still handed out, since "a" was reactivated, so one
            // request is reset.
            Assert.Equal(1, await store.ResetActiveRequests());
            await store.DeleteRequest(first.RequestId);
            Assert.False(await store.RequestExists(first.RequestId));
            Assert.Equal(1, await store.GetRequestCount());
        }

        /// <summary>
        /// With 3 retries the delay is 900 seconds; with 30 it would pass the cap, so it is 7200
        /// seconds, two hours.
        /// </summary>
        [Theory]
        [InlineData(3, 900)]
        [InlineData(30, 7200)]
        public async Task RetryDelayGrowsWithRetriesUpToTwoHours(int retries, int seconds)
        {
            var store = NewStore();
            var request = new DurableRequest { RequestId = Guid.NewGuid(), RetryCount = retries, Active = true };

            await store.ReactivateRequest(request);

            Assert.False(request.Active);
            Assert.InRange(request.NextActive, DateTime.UtcNow.AddSeconds(seconds - 10), DateTime.UtcNow.AddSeconds(seconds));
            // Reactivating also stores a request that was never added with AddRequest.
            Assert.True(await store.RequestExists(request.RequestId));
        }

        [Fact]
        public async Task AGivenRetryTimeWins()
        {
            var store = NewStore();
            var token = await store.AddRequest(new MoveRequest { ItemId = "a" }, "move");
            var request = await store.Next();

            // A time one second in the past makes the request due at once, so Next hands it out
            // again.
            await store.ReactivateRequest(request, DateTimeOffset.UtcNow.AddSeconds(-1));

            Assert.Equal(token.RequestId, (await store.Next()).RequestId);
        }
    }
}
