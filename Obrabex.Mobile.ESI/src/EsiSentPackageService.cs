/*
 * Lists, searches, counts and changes sent packages (media) on the server, and reads their pending
 * access requests and event history. Each public method opens its own connection through the base
 * class's CreateConnection and disposes it when the using block ends. Queries are built as
 * Search.Query objects with sort and paging where needed. Server records come back as SentPackage,
 * AccessRequest or AuditEvent objects. GetAuditEvents first synchronizes and reads the cached
 * session policies, because each event's text is formatted from the EventFormatStringsPolicy found
 * there. Private static helpers turn client names, event codes and event extras into display
 * values.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using cp = Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using commondata = Obrabex.Sdx.ClientServer.CommonData;
using Search = Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Mobile.ESI
{
    public class EsiSentPackageService : EsiBaseService, ISentPackageService
    {
        /// <summary>
        /// The token service is cast to ITokenCache for the base class, so an implementation that
        /// does not also implement that interface throws InvalidCastException here.
        /// </summary>
        public EsiSentPackageService(IDeviceStorage deviceStorage, ICredentialStore credentialStore, IDeviceSettings deviceSettings, IEsiTokenService tokenService, ILogger logger) 
            : base(deviceStorage, credentialStore, deviceSettings, (ITokenCache)tokenService, logger)
        {
        }

        /// <summary>
        /// Returns one page of packages, newest registration first. start and count go straight
        /// into Search.Paging, and only the Properties component is requested.
        /// </summary>
        public async Task<IEnumerable<ISentPackage>> GetSentPackages(int start, int count)
        {
            using (var connection = await CreateConnection())
            {
                var query = new Search.Query
                {
                    SortOrder = new List<Search.SortField>
                    {
                        new Search.SortField("RegistrationUtc",Search.SortDirection.Descending)
                    },
                    Paging = new Search.Paging(start, count)
                };

                // The Select is deferred, so a SentPackage is built each time the caller
                // enumerates the returned sequence.
                var sentPackageList = connection.Search(query,cp.MediaInfoComponents.Properties).Data.Select((sentPackage) =>
                {
                    return new SentPackage(sentPackage);
                });

                return sentPackageList;
            }
        }

        /// <summary>
        /// Fetches one extra record to learn whether another page exists without a separate count
        /// query.
        /// </summary>
        public async Task<SentPackageSearchResult> SearchSentPackages(int start, int count, string search)
        {
            using (var connection = await CreateConnection())
            {
                var query = new Search.Query
                {
                    Expression = new Search.Expression(Search.Operator.And),
                    SortOrder = new List<Search.SortField>() { new Search.SortField("RegistrationUtc", Search.SortDirection.Descending) },
                    Paging = new Search.Paging(start, count+1)
                };

                // The free-text clause on the "General" field is the only child of the And root,
                // so the search string is the sole filter.
                query.Expression.Add(
                    new Search.Expression(new Search.StringFreeTextClause("General", search)));

                var searchResult = connection.Search(query, cp.MediaInfoComponents.Properties);
                var data = searchResult.Data.Take(count);
                var sentPackageList =  data.Select((sentPackage) =>
                {
                    return new SentPackage(sentPackage);
                });

                var result = new SentPackageSearchResult
                {
                    Packages = sentPackageList,
                    HasMoreResults = searchResult.Data.Count > count
                };

                return result;
            }
        }

        public async Task<IEnumerable<IAccessRequest>> GetAccessRequests(Guid mediaId)
        {
            using (var connection = await CreateConnection())
            {
                // Only the AccessRequests component is requested, and the Guid is passed in its
                // string form as a cp.MediaId.
                return connection.FindMedia(new cp.MediaId(mediaId.ToString()), cp.MediaInfoComponents.AccessRequests).PendingAccessRequests.Select((accessRequestInfo) =>
                {
                    return new AccessRequest(accessRequestInfo);
                });
            }
        }

        public async Task<ISentPackage> SetPackageStatus(Guid mediaId, PackageStatus newStatus)
        {
            using (var connection = await CreateConnection())
            {
                // The status is mapped by enum member name, so Enum.Parse throws ArgumentException
                // for any PackageStatus whose name has no matching member in cp.MediaStatus.
                var mediaInfo = connection.SetMediaStatus(new cp.MediaId(mediaId.ToString()),(cp.MediaStatus) Enum.Parse(typeof(cp.MediaStatus),newStatus.ToString()));
                
                return new SentPackage(mediaInfo);
            }
        }

        public async Task<int> GetTotalCount()
        {
            using (var connection = await CreateConnection())
            {
                // An empty query counts all media. No components are fetched, and
                // TotalRecords.Value throws InvalidOperationException if the server leaves the
                // total unset.
                var mediaInfo = connection.Search(new Search.Query(), cp.MediaInfoComponents.None, cp.MediaSearchFlags.NoCount);

                return mediaInfo.TotalRecords.Value;
            }
        }

        public async Task<int> GetTotalSearchCount(string search)
        {
            using (var connection = await CreateConnection())
            {
                var query = new Search.Query
                {
                    Expression = new Search.Expression(Search.Operator.And),
                };

                query.Expression.Add(
                    new Search.Expression(new Search.StringFreeTextClause("General", search)));

                var searchResult = connection.Search(query, cp.MediaInfoComponents.None, cp.MediaSearchFlags.NoCount);

                // Unlike GetTotalCount, a missing total is reported as 0 instead of throwing.
                if (searchResult.TotalRecords.HasValue)
                {
                    return searchResult.TotalRecords.Value;
                }
                else
                {
                    return 0;
                }

            }
        }

        public async Task<int> GetTotalEventsCount(Guid mediaId)
        {
            using (var connection = await CreateConnection())
            {
                // Counts the history events of one package. As in GetTotalCount, a null
                // TotalRecords makes .Value throw.
                var history = connection.SearchMediaHistory(new cp.MediaId(mediaId.ToString()), new Search.Query(), cp.MediaSearchFlags.NoCount);

                return history.TotalRecords.Value;
            }
        }

        public async Task<ISentPackage> UpdatePackageProperties(Guid mediaId, PackageProperties properties)
        {
            using (var connection = await CreateConnection())
            {
                // All editable properties are sent together. A null Recipients collection leaves
                // RecipientList null through the null-conditional operator, and each recipient
                // becomes a cp.RecipientInfo from its address and display name.
                var media = new cp.MediaProperties
                {
                    NotAfterUtc = properties.ValidUntilUtc,
                    NotBeforeUtc = properties.ValidFromUtc,
                    Description = properties.Subject,
                    SecurityLabelId = properties.ClassificationId,
                    SecurityLabelName = properties.ClassificationName,
                    RecipientList = properties.Recipients?.Select(r => new cp.RecipientInfo(r.Address, r.DisplayName)).ToArray()
                };

                var mediInfo = connection.UpdateProperties(new cp.MediaId(mediaId.ToString()), media);

                return new SentPackage(mediInfo);
            }
        }

        public async Task DeleteAccessRequest(Guid mediaId, PackageProperties properties, Guid accessRequestId)
        {
            using (var connection = await CreateConnection())
            {
                // The current properties are resent without a recipient list, and the single
                // request id goes in the array passed to UpdateProperties. The returned media info
                // is discarded.
                var media = new cp.MediaProperties
                {
                    NotAfterUtc = properties.ValidUntilUtc,
                    NotBeforeUtc = properties.ValidFromUtc,
                    Description = properties.Subject,
                    SecurityLabelId = properties.ClassificationId,
                    SecurityLabelName = properties.ClassificationName,
                };

                connection.UpdateProperties(new cp.MediaId(mediaId.ToString()), media, new Guid[] { accessRequestId });
            }
        }

        public async Task<IEnumerable<AuditEvent>> GetAuditEvents(Guid mediaId, int start, int count)
        {
            // Synchronizing first refreshes the cached session info, whose policies hold the
            // format strings used for every event's text.
            await this.Synchronize(false);
            var cachedSessionInfo = await SessionInfo.GetCached(DeviceStorage, Logger);
            var eventFormatPolicy = cachedSessionInfo.Policies.FindAndDecode<EventFormatStringsPolicy>();
            if (eventFormatPolicy == null)
            {
                // Thrown before any connection is opened, so no history is fetched when the policy
                // is missing.
                throw new ConnectionException("Could not load EventFormatStringsPolicy from SessionInfo");
            }

            using (var connection = await CreateConnection())
            {
                // Events are paged by start and count, newest first by TimeUtc.
                var query = new Search.Query
                {
                    SortOrder = new List<Search.SortField> { new Search.SortField("TimeUtc", Search.SortDirection.Descending) },
                    Paging = new Search.Paging(start, count)
                };

                var media = connection.SearchMediaHistory(new cp.MediaId(mediaId.ToString()), query, cp.MediaSearchFlags.None);
                var serverEvents = media.Events;
                var events = new List<AuditEvent>();
                foreach (cp.Event serverEvent in serverEvents)
                {
                    var eventType = translateEventType(serverEvent.EventCode);
                    var packageEvent = new AuditEvent(eventFormatPolicy.Format(serverEvent.EventCode, serverEvent.Inserts), serverEvent.TimeUtc, eventType);
                    // A ClientInfo value such as "WebReader|abc" splits into two parts and yields
                    // "Client: Web Access, abc - " followed by the event's local time in
                    // dd/MM/yyyy HH:mm. With fewer than two parts, ClientLabel stays unset.
                    cp.NameValuePair clientInfo = serverEvent.Extra?.FirstOrDefault(nvp => nvp.Name.Equals("ClientInfo"));
                    if (clientInfo != null)
                    {
                        string[] clientParts = (clientInfo.Value ?? string.Empty).Split('|');
                        if (clientParts.Length >= 2)
                        {
                            string clientLabel = string.Format("Client: {0} - {1}", EsiSentPackageService.translateClientName(clientParts[0]) + ", " + clientParts[1], serverEvent.TimeUtc.ToLocalTime().ToString("dd/MM/yyyy HH:mm"));
                            packageEvent.ClientLabel = clientLabel;
                        }
                    }
                    var geoInfo = serverEvent.Extra?.FirstOrDefault(nvp => nvp.Name.Equals("Geo"));
                    if (geoInfo != null)
                    {
                        // The Geo extra is parsed by GeoLocationInfo.Parse and converted to the
                        // core geolocation type.
                        var geo = commondata.GeoLocationInfo.Parse(geoInfo.Value).ConvertToCoreGeoInfo();
                        packageEvent.GeolocationInfo = geo;
                    }
                    // ExtraInfo is built only when the event carries at least one extra pair, so
                    // events without extras keep it unset.
                    if (serverEvent.Extra != null && serverEvent.Extra.Length != 0)
                    {
                        var extra = EsiSentPackageService.buildExtraInfo(serverEvent);
                        packageEvent.ExtraInfo = extra;
                    }
                    events.Add(packageEvent);
                }
                return events;
            }
        }

        /// <summary>
        /// Known client identifiers get display names, and any other value is returned unchanged.
        /// </summary>
        private static string translateClientName(string client)
        {
            switch (client)
            {
                case "Full":
                    return "Switch Client";
                case "SDXBrowser":
                    return "Switch Reader";
                case "WebReader":
                    return "Web Access";
                case "SwitchTool":
                    return "SWCmd";
                case "AdminUI":
                    return "Administration Panel";
                default:
                    return client;
            }
        }
        /// <summary>
        /// Walks every extra pair in order. Recognized names fill ExtraInfo fields, unrecognized
        /// names are ignored, and for a repeated name the later pair overwrites the earlier one.
        /// </summary>
        private static ExtraInfo buildExtraInfo(cp.Event e)
        {
            var info = new ExtraInfo();

            foreach (cp.NameValuePair extra in e.Extra)
            {
                string str = extra.Value;
                switch (extra.Name)
                {
                    case "SecurityLabelName":
                        info.Classification = str;
                        break;
                    case "Description":
                        info.Subject = str;
                        break;
                    case "NotAfterUtc":
                        // DateTime.Parse uses the current culture. It throws ArgumentNullException
                        // on a null value and FormatException on text it cannot read, which aborts
                        // the whole GetAuditEvents call.
                        info.NotValidAfterUtc = DateTime.Parse(str);
                        break;
                    case "NotBeforeUtc":
                        info.NotValidBeforeUtc = DateTime.Parse(str);
                        break;
                    case "NewAction":
                        // Null becomes empty, and every "Replace" substring is shown as
                        // "Override", so "ReplaceAll" becomes "OverrideAll".
                        info.NewAction = (str ?? string.Empty).Replace("Replace", "Override");
                        break;
                    case "PreviousAction":
                        info.PreviousAction = (str ?? string.Empty).Replace("Replace", "Override");
                        break;
                    case "RecipientList":
                        // Recipients are separated by semicolons with empty entries dropped, so
                        // "a;;b;" gives ["a", "b"].
                        info.RecipientList = (str ?? string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                        break;
                    case "FederationSubject":
                        // The value is looked up again from the first FederationSubject pair, so
                        // the first such pair wins even when duplicates exist.
                        cp.NameValuePair conc = e.Extra.FirstOrDefault<cp.NameValuePair>(z => z.Name == "FederationSubject");
                        if (conc != null)
                        {
                            info.FederationSubject = conc.Value;
                        }
                        break;
                    case "TrustNetworkId":
                    case "TrustNetworkName":
                        // Both names read the first TrustNetworkId pair. When only a
                        // TrustNetworkName pair is present, tn is null and TrustNetwork is left
                        // unchanged.
                        cp.NameValuePair tn = e.Extra.FirstOrDefault<cp.NameValuePair>(z => z.Name == "TrustNetworkId");
                        if (tn != null)
                        {
                            info.TrustNetwork = tn.Value;
                        }
                        break;
                }
            }
            return info;
        }

        public async Task RequestAccess(string mediaId, string message)
        {
            try
            {
                using (var connection = await CreateConnection())
                {
                    connection.SendAccessRequest(new cp.MediaId(mediaId), message, true);
                    return;
                }
            }
            catch (Obrabex.Sdx.ClientServer.CSLib.ConnectionPointException e)
            {
                // Connection-point faults are rewrapped with the media id. The boolean passed is
                // false only for the TooManyMessages sub-code and true for every other sub-code.
                throw new AccessPackageException(mediaId,(e.CPFaultSubCode != commondata.CPFaultSubCode.TooManyMessages), "Failed to request access to package", e);
            }
        }

        /// <summary>
        /// Groups raw server event codes into the Opened, Failed, Updated and Revoked categories.
        /// Any code not listed maps to EventType.None.
        /// </summary>
        private static EventType translateEventType(int eventCode)
        {
            switch (eventCode)
            {
                case 16842754:
                case 16842758:
                case 16842761:
                    return EventType.Opened;
                case 16908291:
                    return EventType.Failed;
                case 16973825:
                case 17039364:
                case 17039365:
                    return EventType.Updated;
                case 17039367:
                    return EventType.Revoked;
                default:
                    return EventType.None;
            }
        }
    }
}
