/*
 * Serves sent packages, access requests and audit events from memory, keeping them in two instance
 * collections so that later calls see earlier changes. Paging, status updates and property updates
 * all read the package list that GetSentPackages fills. Access requests are generated on the first
 * lookup for a media id and then edited in place. The email in the device credentials steers
 * behaviour: one address makes every page request throw a token-expired exception, another does so
 * only for a first-page request once packages are stored, and a third trims everything to four
 * fixed packages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestSentPackageService : ISentPackageService
    {
        private readonly IDeviceServices _deviceServices;

        public TestSentPackageService(IDeviceServices deviceServices)
        {
            _deviceServices = deviceServices;
        }

        /// <summary>
        /// Access requests for each media id; an edit writes back a new list instead of changing
        /// the stored one.
        /// </summary>
        private readonly IDictionary<Guid, IEnumerable<IAccessRequest>> _accessRequestDictionary = new Dictionary<Guid, IEnumerable<IAccessRequest>>();
        /// <summary>
        /// Every package handed out so far; lookups by media id search only this list.
        /// </summary>
        private readonly List<TestSentPackage> _testPackages = new List<TestSentPackage>();

        public Task DeleteAccessRequest(Guid mediaId, PackageProperties properties, Guid accessRequestId)
        {
            // The edit runs on a thread-pool thread, so it is only guaranteed done once the caller
            // awaits the task.
            return Task.Run(() =>
            {
                _accessRequestDictionary.TryGetValue(mediaId, out var requests);
                var requestsList = requests?.ToList();
                // An unknown access request id makes Find return null, and Remove(null) just
                // returns false, so nothing changes; an unknown media id leaves requests null and
                // skips the write-back.
                requestsList?.Remove(requestsList.Find(req => req.Id == accessRequestId));
                if (requestsList != null)
                {
                    _accessRequestDictionary[mediaId] = requestsList;
                }
            });
        }

        public Task<SentPackageSearchResult> SearchSentPackages(int start, int count, string search)
        {
            var result = _testPackages.FindAll(x =>
            {
                // Case-sensitive ordinal substring match on the subject, any recipient address or
                // any recipient display name.
                return x.Properties.Subject.Contains(search) || x.Properties.Recipients.Any(recipient => recipient.Address.Contains(search)) || x.Properties.Recipients.Any(recipient => recipient.DisplayName.Contains(search));
            });
            // start and count are ignored: every match is returned, with HasMoreResults false.
            return Task.FromResult(new SentPackageSearchResult
            {
                Packages = result, HasMoreResults = false
            });
        }

        public async Task<IEnumerable<IAccessRequest>> GetAccessRequests(Guid mediaId)
        {
            if (_accessRequestDictionary.ContainsKey(mediaId))
            {
                return await Task.FromResult(_accessRequestDictionary[mediaId]);
            }
            
            // Seed 0 gives the same day offsets and email numbers on every first lookup, while
            // each Id is a new GUID.
            var random = new Random(0);
            var returnList = new List<IAccessRequest>();
            for (var i = 0; i < 4; i++)
            {
                returnList.Add(new TestAccessRequestInfo()
                {
                    CreatedUtc = DateTime.UtcNow.AddDays(-random.Next(1, 10)),
                    Id = Guid.NewGuid(),
                    EmailAddress = $"{random.Next(100000, 999999)}@requests.example",
                    Message = "Let me access them goodies.",
                    DisplayName = $"Random{i}"
                });
            }

            // Cached so that later lookups, deletions and property updates for this media id work
            // on the same four requests.
            _accessRequestDictionary.Add(mediaId, returnList);
            return returnList;
        }

        public Task<IEnumerable<AuditEvent>> GetAuditEvents(Guid mediaId, int start, int count)
        {
            // Six events, one for each EventType value from 0 to 5, rebuilt with a fixed seed on
            // every call; start and count are ignored, which matches the fixed total of 6 below.
            var random = new Random(0);
            var returnList = new List<AuditEvent>();
            for (var i = 0; i < 6; i++)
            {
                returnList.Add(new AuditEvent("Formatted event test", DateTime.UtcNow.AddDays(-random.Next(3, 10)), (EventType)i));
            }

            return Task.FromResult((IEnumerable<AuditEvent>) returnList);
        }

        public async Task<IEnumerable<ISentPackage>> GetSentPackages(int start, int count)
        {
            // May throw TokenExpiredException before any paging, depending on the signed-in email.
            await FakeEsiCall(start);

            // Return test packages if got enough packages.
            if (_testPackages.Count >= count + start && !await ShouldShowLimitedList())
            {
                // Served from the store: with 30 stored packages, start 10 and count 20 return
                // items 10 to 29 and generate nothing.
                return _testPackages.Skip(start).Take(count).ToList();
            }
            
            // Seed 0 makes the generated statuses and ages repeat the same sequence on every fill.
            var random = new Random(0);
            var packages = new List<TestSentPackage>();
            // The four fixed packages open the first fill and are the whole result in limited
            // mode.
            if (_testPackages.Count == 0 || await ShouldShowLimitedList())
            {
                // Add base line packages.
                packages.Add(SimpsonsTestPackageActive());
                packages.Add(SimpsonsTestPackagePending());
                packages.Add(HouseStarkTestPackageRevoked());
                packages.Add(HouseStarkTestPackageExpired());
            }
            
            if (await ShouldShowLimitedList())
            {
                // Limited mode replaces the whole store with only the four fixed packages, which
                // matches the total of 4 from GetTotalCount.
                _testPackages.Clear();
                _testPackages.AddRange(packages);
                return packages;
            }
            
            // The fixed packages count toward the page: start 0 and count 20 with four fixed
            // packages give end 16, so i runs from 0 to 15 and 20 packages come back. Later fills
            // have no fixed packages, so end is start plus count.
            var end = start + count - packages.Count;
            for (var i = start; i < end; i++)
            {
                // Generated packages get null as the first constructor argument, where the fixed
                // packages get a new GUID.
                packages.Add(new TestSentPackage(null,
                    $"TP-{i}", $"Test Package {i}",
                    new[]
                    {
                        new MailRecipient("mr.frodo@theshire.lotr", "Frodo"),
                        new MailRecipient("gandalf.the.grey@wizards.magic", "Gandalf"),
                        new MailRecipient("golum@my.precious", "Golem")
                    }, (PackageStatus) random.Next(0, 7))
                {
                    // Status is drawn from 0 to 6, and the registration time lies 24 to 2399 hours
                    // in the past.
                    RegisteredAtUtc = DateTime.UtcNow.AddHours(-random.Next(24, 2400))
                });
            }

            // The new packages are appended, so stored positions line up with page offsets only
            // when pages are requested in order.
            _testPackages.AddRange(packages);
            return packages;
        }

        public async Task<int> GetTotalCount()
        {
            if (await ShouldShowLimitedList())
            {
                // Fixed totals, 4 in limited mode and 100 otherwise, whatever the number of stored
                // packages.
                return await Task.FromResult(4);
            }
            
            return await Task.FromResult(100);
        }

        public Task<int> GetTotalEventsCount(Guid mediaId)
        {
            return Task.FromResult(6);
        }

        public Task RequestAccess(string mediaId, string message)
        {
            return Task.CompletedTask;
        }

        public Task<ISentPackage> SetPackageStatus(Guid mediaId, PackageStatus newStatus)
        {
            // Only packages already handed out by GetSentPackages can be found; an unknown id
            // returns null and changes nothing.
            var found = _testPackages.FirstOrDefault(p => p.MediaId.Equals(mediaId));
            if (found != null)
            {
                found.Status = newStatus  ;
            }
            
            return Task.FromResult((ISentPackage)found);
        }

        public Task<ISentPackage> UpdatePackageProperties(Guid mediaId, PackageProperties properties)
        {
            var found = _testPackages.FirstOrDefault(p => p.MediaId.Equals(mediaId));
            
            // Runs only when the package exists and the update has more recipients than it (a null
            // found makes the lifted comparison false). It then removes the access request whose
            // email equals the address of the first recipient in the update.
            if (properties.Recipients != null && found?.Properties.Recipients.Length < properties.Recipients.Length)
            {
                _accessRequestDictionary.TryGetValue(mediaId, out var requests);
                var requestsList = requests?.ToList();
                requestsList?.Remove(requestsList.Find(req => req.EmailAddress == properties.Recipients.FirstOrDefault()?.Address));
                if (requestsList != null)
                {
                    _accessRequestDictionary[mediaId] = requestsList;
                }
            }
            
            // With an unknown media id nothing is updated and null is returned.
            found?.UpdateProperties(properties);
            return Task.FromResult((ISentPackage)found);
        }
       
        private TestSentPackage SimpsonsTestPackageActive()
        {
            return new TestSentPackage(Guid.NewGuid(), "TS-TEST-PACKAGE", "Simpsons Active Package",
                new[]
                {
                    MailRecipient.Create("Homer.simpson@springield.com", "Homer Simpson"),
                    MailRecipient.Create("Marge.simpson@springfield.com", "Marge Simpson"),
                    MailRecipient.Create("Bart.simpson@springfield.com", "Bart Simpson"),
                    MailRecipient.Create("Lisa.simpson@springfield.com", "Lisa Springfield")
                }, PackageStatus.Active)
            {
                Properties = { ClassificationId = "test1", ClassificationName = "Public", }
            };
        }

        private TestSentPackage SimpsonsTestPackagePending()
        {
            return new TestSentPackage(Guid.NewGuid(), "TS-TEST-PACKAGE", "Simpsons Pending Package",
                new[]
                {
                    MailRecipient.Create("Homer.simpson@springield.com", "Homer Simpson"),
                    MailRecipient.Create("Marge.simpson@springfield.com", "Marge Simpson"),
                    MailRecipient.Create("Bart.simpson@springfield.com", "Bart Simpson"),
                    MailRecipient.Create("Lisa.simpson@springfield.com", "Lisa Springfield")
                }, PackageStatus.Pending)
            {
                Properties = { ClassificationId = "test1", ClassificationName = "Public" }
            };
        }
        
        private TestSentPackage HouseStarkTestPackageRevoked()
        {
            return new TestSentPackage(Guid.NewGuid(), "HS-TEST-PACKAGE", "House Stark Revoked Package",
                new[]
                {
                    MailRecipient.Create("Ned.stark@housestark.com", "Ned Stark"),
                    MailRecipient.Create("Brandon.stark@housestark.com", "Bran Stark"),
                    MailRecipient.Create("John.snow@housestark.com", "John Snow"),
                    MailRecipient.Create("Sansa.stark@housestark.com", "Sansa Stark")
                }, PackageStatus.Revoked)
            {
                Properties = { ClassificationId = "test1", ClassificationName = "Public" }
            };
        }        
        
        private TestSentPackage HouseStarkTestPackageExpired()
        {
            return new TestSentPackage(Guid.NewGuid(), "HS-TEST-PACKAGE", "House Stark Expired Package",
                new[]
                {
                    MailRecipient.Create("Ned.stark@housestark.com", "Ned Stark"),
                    MailRecipient.Create("Brandon.stark@housestark.com", "Bran Stark"),
                    MailRecipient.Create("John.snow@housestark.com", "John Snow"),
                    MailRecipient.Create("Sansa.stark@housestark.com", "Sansa Stark")
                }, PackageStatus.Expired)
            {
                Properties = { ClassificationId = "test1", ClassificationName = "Public" }
            };
        }

        private async Task FakeEsiCall(int start, [System.Runtime.CompilerServices.CallerMemberName] string method = null)
        {
            var credentials = await _deviceServices.Credentials.GetCredentials(CredentialType.Unknown);

            // One email throws on every call. Another throws only when start is 0 and packages are
            // already stored, so the first fill succeeds and a later first-page request fails.
            switch (credentials.Email)
            {
                case "tokenexpired@test.com":
                    throw new TokenExpiredException("Sorry you have no token...");
                case "spdelayedtoken@test.com":
                    if (_testPackages.Any() && start == 0)
                    {
                        throw new TokenExpiredException("Sorry you have no token...");
                    }
                    break;
            }
        }

        private async Task<bool> ShouldShowLimitedList([System.Runtime.CompilerServices.CallerMemberName] string method = null)
        {
            // Credentials are read on every call, so switching accounts takes effect at once;
            // GetSentPackages can call this up to three times per request.
            var credentials = await _deviceServices.Credentials.GetCredentials(CredentialType.Unknown);
            if (credentials.Email == "limitedsent@test.com")
            {
                return true;
            }

            return false;
        }
    }
}
