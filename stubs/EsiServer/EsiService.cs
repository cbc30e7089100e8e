// Stand-in for the ESI server's operations that the app calls (IPing, IAccount, IAccountRegistration,
// IMediaAccess, IMedia of 016's cp.v1 contracts): accounts with password policy, captcha and activation code
// (written to the log, as no mail can be sent), refresh and session tokens, the policy set of policies.xml,
// package keys given only to the sender and the recipients, access requests and the audit events of each package.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace EsiServer
{
    /// <summary>A fault of an operation: its code, sub code and details, written as a SOAP 1.2 fault.</summary>
    public class EsiFault : Exception
    {
        public readonly CPFaultCode Code;
        public readonly CPFaultSubCode SubCode;
        public readonly CPFaultDetails Details;

        public EsiFault(CPFaultCode code, CPFaultSubCode subCode, string message, CPFaultDetails details = null) : base(message)
        {
            Code = code;
            SubCode = subCode;
            Details = details ?? new CPFaultDetails();
        }
    }

    /// <summary>The signed-in account of a call (null when anonymous) and the client it came from.</summary>
    public class Caller
    {
        public Account Account;
        public string ClientInfo;
    }

    public class EsiService
    {
        public const string Anonymous = "anonymous@user";

        static readonly PasswordPolicyInfo s_passwordPolicy = new PasswordPolicyInfo
        {
            UserNote = "At least 8 characters, with a letter and a digit.",
            PasswordConstraints = new[]
            {
                new PasswordConstraint { Pattern = ".", MinCount = 8, MaxCount = 256 },
                new PasswordConstraint { Pattern = "[A-Za-z]", MinCount = 1, MaxCount = 256 },
                new PasswordConstraint { Pattern = "[0-9]", MinCount = 1, MaxCount = 256 },
            },
            Questions = new string[0]
        };

        readonly EsiState _state;
        readonly string _stateFile;
        readonly List<EncodedPolicy> _policies;
        readonly PolicyNotes _notes;
        readonly TextWriter _log;
        readonly ConcurrentDictionary<string, string> _captchas = new ConcurrentDictionary<string, string>();
        static readonly AsyncLocal<Caller> s_caller = new AsyncLocal<Caller>();

        public EsiService(string dataFolder, string policiesFile, TextWriter log)
        {
            Directory.CreateDirectory(dataFolder);
            _stateFile = Path.Combine(dataFolder, "state.xml");
            _state = EsiState.Load(_stateFile);
            _state.Save(_stateFile);
            _policies = LoadPolicies(policiesFile);
            _notes = new PolicyNotes(XDocument.Load(policiesFile).Root.Element(nameof(PolicyNotes)));
            _log = log;
        }

        /// <summary>Each policy of the file, read into its 015 class (by element name) and encoded as Synchronize sends it.</summary>
        public static List<EncodedPolicy> LoadPolicies(string file) =>
            XDocument.Load(file).Root.Elements().Where(element => element.Name.LocalName != nameof(PolicyNotes)).Select(element =>
            {
                var type = typeof(Policy).Assembly.GetTypes().Single(t => t.Name == element.Name.LocalName && typeof(Policy).IsAssignableFrom(t));
                var policy = (Policy)new XmlSerializer(type).Deserialize(element.CreateReader());
                return new EncodedPolicy { PolicyType = Policy.GetPolicyTypeFromType(type), Id = type.Name, StorageType = PolicyStorageType.User, Data = policy.Serialize() };
            }).ToList();

        public static Caller Caller { get => s_caller.Value; set => s_caller.Value = value; }

        Account me => Caller.Account;

        void log(string text)
        {
            _log.WriteLine(DateTime.UtcNow.ToString("u") + " " + text);
            _log.Flush();
        }

        void save() => _state.Save(_stateFile);

        #region authentication and tokens
        static byte[] hash(string password, byte[] salt) => Rfc2898DeriveBytes.Pbkdf2(password ?? "", salt, 10000, HashAlgorithmName.SHA256, 32);

        string mac(string text) => Convert.ToBase64String(HMACSHA256.HashData(_state.TokenKey, Encoding.UTF8.GetBytes(text)));

        Account find(string email) => _state.Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));

        /// <summary>A token in the form TokenDetails reads, with this server's signature as its last part.</summary>
        string token(Account account, string type, TimeSpan lifetime, string details)
        {
            var now = DateTime.UtcNow;
            var text = $"$token:{account.Email}:{now.Add(lifetime).ToFileTimeUtc():X}:{type}/localhost:-:{now.ToFileTimeUtc():X}:{details?.Replace(":", "")}";
            return text + ":" + mac(text);
        }

        /// <summary>The account of the call: by its token or its password; null for the anonymous calls.</summary>
        public Account Authenticate(string contract, string operation, string username, string password)
        {
            if (string.IsNullOrEmpty(password) && (username == null || username == Anonymous))
            {
                if (contract == "IAccountRegistration" || operation == "Ping" || operation == "GetLoginUri")
                    return null;
                throw new EsiFault(CPFaultCode.Authentication, CPFaultSubCode.AuthenticationRequired, "Sign-in is required.");
            }
            if (password.StartsWith("$token:"))
            {
                var signed = password.LastIndexOf(':');
                if (!TokenDetails.TryParse(password, out var details) || mac(password.Substring(0, signed)) != password.Substring(signed + 1)
                    || !details.IsValid() || find(details.Username)?.Active != true)
                    throw new EsiFault(CPFaultCode.Authentication, CPFaultSubCode.TokenInvalid, "The token is not valid.", new CPFaultDetails { SuggestedActions = CPSuggestedFaultActions.SignIn });
                return find(details.Username);
            }
            var account = find(username);
            if (account == null || !CryptographicOperations.FixedTimeEquals(account.PasswordHash, hash(password, account.Salt)))
                throw new EsiFault(CPFaultCode.Authentication, CPFaultSubCode.UnknownUsernameOrPassword, "Unknown username or password.");
            if (!account.Active)
                throw new EsiFault(CPFaultCode.Authentication, CPFaultSubCode.AccountDisabled, "The account is not activated.");
            return account;
        }
        #endregion

        #region IPing, IAccount
        public string Ping() => "7.0";

        public string GetToken(TokenRequest request, string via)
        {
            var type = request?.TokenType ?? "Full";
            return token(me, type, type == "Refresh" ? TimeSpan.FromDays(30) : TimeSpan.FromHours(8), request?.ServiceId);
        }

        public byte[] GetTicket(string nonce, string serviceName, string returnUrl, string via) =>
            Encoding.UTF8.GetBytes(token(me, "Ticket", TimeSpan.FromMinutes(5), nonce));

        public string GetLoginUri(string upn, string returnUrl, byte[] tekey) => null; // no single sign-on here

        public void Logout(string[] deviceIds)
        {
        }

        public SynchronisationUpdate Synchronize(SynchronisationVersion previousVersion, string[] activePolicyIds)
        {
            var now = DateTime.UtcNow;
            return new SynchronisationUpdate
            {
                Version = new SynchronisationVersion { AccountVersion = "1", EEVersion = "1", SettingsVersion = "1", PoliciesVersion = "1" },
                TimeStampUtc = now,
                RefreshAfterUtc = now.AddHours(1),
                RetryPeriodSec = 3600,
                AccountInformation = new UserAccountInfo
                {
                    UserId = me.UserId, UserPrincipalName = me.Email, EmailAddress = me.Email, DisplayName = me.DisplayName,
                    GivenName = me.GivenName, Surname = me.Surname, Country = me.Country, OrganizationId = _state.OrganizationId
                },
                NewPolicies = _policies
            };
        }

        public DateTime? RequestDeletion(AccountDeletionRequest deletionRequest)
        {
            if (deletionRequest != null)
            {
                me.DeletionRequestedUtc = deletionRequest.Delete ? DateTime.UtcNow : (DateTime?)null;
                save();
                log($"Deletion of account {me.Email} {(deletionRequest.Delete ? "requested" : "cancelled")}");
            }
            return me.DeletionRequestedUtc;
        }
        #endregion

        #region IAccountRegistration
        public PasswordPolicyInfo GetPasswordPolicy(Guid? organizationId) => s_passwordPolicy;

        public AdditionalInformationRequired GetAdditionalInfoRequirements(string upn, string countryCode) => AdditionalInformationRequired.Captcha;

        public CaptchaInfo GenerateCaptcha(string upn, int width, int height, bool bmpFormat)
        {
            var cookie = Guid.NewGuid().ToString("N");
            var text = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
            _captchas[cookie] = text;
            log($"Captcha for {upn}: {text}");
            return new CaptchaInfo { Cookie = cookie, Image = blankBitmap(Math.Max(width, 1), Math.Max(height, 1)), Description = "Type the code from the ESI server's log." };
        }

        /// <summary>A white 24-bit BMP: the captcha's text is in the server's log.</summary>
        static byte[] blankBitmap(int width, int height)
        {
            var stride = (width * 3 + 3) & ~3;
            var bmp = new byte[54 + stride * height];
            Array.Fill(bmp, (byte)0xff, 54, stride * height);
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(54).CopyTo(bmp, 10);
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(width).CopyTo(bmp, 18);
            BitConverter.GetBytes(height).CopyTo(bmp, 22);
            BitConverter.GetBytes((short)1).CopyTo(bmp, 26);
            BitConverter.GetBytes((short)24).CopyTo(bmp, 28);
            return bmp;
        }

        public AccountUpdateResult CreateAccount(UserRegistrationInfo userAccountInfo, SecurityQuestion[] securityQuestions, string password, string invitation, CaptchaInput captchaInput, bool termsAccepted)
        {
            if (captchaInput?.Cookie == null || !_captchas.TryRemove(captchaInput.Cookie, out var text) || text != captchaInput.Text?.Trim())
                throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.CaptchaDoesNotMatch, "The captcha text does not match.");
            if (find(userAccountInfo.EmailAddress) != null)
                throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.AlreadyExists, "An account with this address exists already.");
            string plain;
            using (var secret = SecretSerializerXmlContext.FromString(password ?? ""))
            using (var copy = secret.Copy().Unprotect())
                plain = copy.ToUnprotectedString();
            foreach (var c in s_passwordPolicy.PasswordConstraints)
            {
                var count = Regex.Matches(plain, c.Pattern).Count;
                if (count < c.MinCount || count > c.MaxCount)
                    throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.PasswordPolicyViolation, s_passwordPolicy.UserNote);
            }
            var account = new Account
            {
                UserId = Guid.NewGuid(), Email = userAccountInfo.EmailAddress, GivenName = userAccountInfo.GivenName, Surname = userAccountInfo.Surname,
                Country = userAccountInfo.Country, Salt = RandomNumberGenerator.GetBytes(16),
                ActivationCode = RandomNumberGenerator.GetInt32(10000000, 100000000).ToString()
            };
            account.PasswordHash = hash(plain, account.Salt);
            _state.Accounts.Add(account);
            save();
            log($"Activation code for {account.Email}: {account.ActivationCode}");
            return AccountUpdateResult.ActivationRequired;
        }

        public void Activate(string activationCode, ActivationParameters optParams)
        {
            var account = _state.Accounts.FirstOrDefault(a => !a.Active && a.ActivationCode != null && a.ActivationCode == activationCode?.Replace("-", "").Trim());
            if (account == null)
                throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.ActivationCodeInvalid, "The activation code is not valid.");
            account.Active = true;
            account.ActivationCode = null;
            save();
            log($"Account {account.Email} activated");
        }
        #endregion

        #region packages
        Package package(MediaId mid) => _state.Packages.FirstOrDefault(p => p.Id.MediaGuid == mid?.MediaGuid);

        /// <summary>A package of the caller's; others may not change or search it.</summary>
        Package owned(MediaId mid)
        {
            var p = package(mid) ?? throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.UnknownMedia, "Unknown package.");
            if (!string.Equals(p.Owner, me.Email, StringComparison.OrdinalIgnoreCase))
                throw new EsiFault(CPFaultCode.AccessDenied, CPFaultSubCode.InsufficientPermissions, "Only the sender may do this.");
            return p;
        }

        void audit(Package p, EventCode code, params string[] inserts) => p.Events.Add(new Event
        {
            TimeUtc = DateTime.UtcNow,
            EventCode = (int)code,
            Inserts = new[] { me.DisplayName, me.Email }.Concat(inserts).ToArray(),
            Extra = new[] { new NameValuePair { Name = "ClientInfo", Value = Caller.ClientInfo } }
        });

        MediaInfo info(Package p, MediaInfoComponents components) => new MediaInfo
        {
            Id = p.Id, DEMType = p.DEMType, Status = p.Status, Properties = p.Properties, Contents = p.Contents,
            RegistrationUtc = p.RegistrationUtc, LastAccessUtc = p.LastAccessUtc, LastUpdateUtc = p.LastUpdateUtc,
            CreatorId = find(p.Owner)?.UserId ?? Guid.Empty,
            PendingAccessRequestsCount = p.AccessRequests.Count,
            PendingAccessRequests = components.HasFlag(MediaInfoComponents.AccessRequests) ? p.AccessRequests.ToArray() : null
        };

        static List<T> page<T>(IEnumerable<T> items, Paging paging) =>
            (paging == null || paging.MaximumRows <= 0 ? items.Skip(paging?.StartRowIndex ?? 0) : items.Skip(paging.StartRowIndex).Take(paging.MaximumRows)).ToList();

        public MediaInfo Register(DEMType type, MediaFlags flags, MediaId mid, MediaProperties mediaProperties, byte[] key, MediaContents contents)
        {
            if (package(mid) != null)
                throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.AlreadyExists, "The package is registered already.");
            var p = new Package
            {
                Id = mid, Owner = me.Email, DEMType = type, Status = MediaStatus.Active, Properties = mediaProperties ?? new MediaProperties(),
                Contents = contents, RegistrationUtc = DateTime.UtcNow
            };
            using (var secret = SecretSerializerXmlContext.FromBinary(key))
            using (var copy = secret.Copy().Unprotect())
                p.Key = copy.ToArray();
            audit(p, EventCode.MediaCreated);
            _state.Packages.Add(p);
            save();
            return info(p, MediaInfoComponents.None);
        }

        public MediaAccessInfo AccessMedia(MediaId mediaId) => AccessMediaEx(new MediaAccessRequest { MediaId = mediaId });

        /// <summary>The key of a package, for its sender and its recipients only, while it is active.</summary>
        public MediaAccessInfo AccessMediaEx(MediaAccessRequest par)
        {
            var p = package(par.MediaId) ?? throw new EsiFault(CPFaultCode.AccessDenied, CPFaultSubCode.UnknownMedia, "Unknown package.");
            var owner = find(p.Owner);
            var now = DateTime.UtcNow;
            var refusal =
                p.Status != MediaStatus.Active ? (CPFaultSubCode.InappropriateMediaState, "The package is " + p.Status.ToString().ToLowerInvariant() + ".")
                : p.Properties.NotAfterUtc < now ? (CPFaultSubCode.Expired, "The package has expired.")
                : p.Properties.NotBeforeUtc > now ? (CPFaultSubCode.NotYetValid, "The package is not valid yet.")
                : !string.Equals(p.Owner, me.Email, StringComparison.OrdinalIgnoreCase) && p.Properties.RecipientList?.Any(r => string.Equals(r.Filter, me.Email, StringComparison.OrdinalIgnoreCase)) != true
                    ? (CPFaultSubCode.RecipientNotAllowed, "You are not a recipient of this package.")
                : ((CPFaultSubCode)null, null);
            if (refusal.Item1 != null)
            {
                audit(p, EventCode.MediaAccessDenied, refusal.Item2);
                save();
                throw new EsiFault(CPFaultCode.AccessDenied, refusal.Item1, refusal.Item2, new CPFaultDetails
                {
                    CreatorInfo = new CreatorInfoData { EmailAddress = owner?.Email, UserPrincipalName = owner?.Email, DisplayName = owner?.DisplayName }
                });
            }
            _notes.Check(p.Properties.SecurityLabelId, par.AcceptedPolicyIds);
            audit(p, EventCode.MediaAccessGranted);
            p.LastAccessUtc = now;
            save();
            return new MediaAccessInfo
            {
                Id = p.Id, Status = p.Status, Description = p.Properties.Description, RestrictionList = p.Properties.RestrictionList ?? new Restriction[0],
                HashInfo = p.Contents?.HashInfo, DirectoryHash = p.Contents?.DirectoryHash, MediaSize = p.Contents?.MediaSize ?? -1,
                ClassificationDisplayName = p.Properties.SecurityLabelName, RegistrationUtc = p.RegistrationUtc,
                CreatorInfo = new CreatorInfo { EmailAddress = owner?.Email, UserPrincipalName = owner?.Email, DisplayName = owner?.DisplayName },
                UserInfo = new UserInfo { UserId = me.UserId, EmailAddress = me.Email, UserPrincipalName = me.Email, DisplayName = me.DisplayName },
                From = new RecipientInfo(owner?.Email, owner?.DisplayName),
                Key = Secret.FromByteArray(p.Key, SecretProtection.None)
            };
        }

        public PolicyNote[] GetPolicyNotes(MediaId mediaId, string[] noteIds) => _notes.Get(noteIds);

        public Guid SendAccessRequest(MediaId mediaId, string message, bool notifyOnProcessing)
        {
            var p = package(mediaId) ?? throw new EsiFault(CPFaultCode.InvalidParameter, CPFaultSubCode.UnknownMedia, "Unknown package.");
            var request = new AccessRequest
            {
                RequestId = Guid.NewGuid(), CreatedUtc = DateTime.UtcNow, Message = message,
                From = new UserInfo { UserId = me.UserId, EmailAddress = me.Email, UserPrincipalName = me.Email, DisplayName = me.DisplayName }
            };
            p.AccessRequests.Add(request);
            audit(p, EventCode.MediaAccessRequestReceived, message);
            save();
            log($"Access request of {me.Email} for {p.Id.MediaGuid} to {p.Owner}: {message}");
            return request.RequestId;
        }

        static IEnumerable<Clause> clauses(Subexpression s) =>
            s is Expression e ? e.Data.SelectMany(clauses) : s is Clause c ? new[] { c } : Enumerable.Empty<Clause>();

        static bool matches(Package p, Expression filter) => clauses(filter).All(c =>
            c is GuidMatchClause g ? p.Id.MediaGuid == g.Value
            : c is StringFreeTextClause t ? string.IsNullOrEmpty(t.Value) || string.Join(" ", new[] { p.Properties.Description, p.Properties.SecurityLabelName, p.Contents?.MediaLabel }
                .Concat(p.Properties.RecipientList?.SelectMany(r => new[] { r.Filter, r.DisplayName }) ?? new string[0])).Contains(t.Value, StringComparison.OrdinalIgnoreCase)
            : true);

        /// <summary>The caller's packages that match the filter, newest first.</summary>
        public MediaSearchResult Search(byte[] filter, MediaInfoComponents contentTypes, MediaSearchFlags flags)
        {
            var query = filter == null ? new Query() : new Query(filter);
            var found = _state.Packages.Where(p => string.Equals(p.Owner, me.Email, StringComparison.OrdinalIgnoreCase) && matches(p, query.Expression))
                .OrderByDescending(p => p.RegistrationUtc).ToList();
            return new MediaSearchResult
            {
                Status = found.Count == 0 ? MediaSearchResultStatus.NotFound : MediaSearchResultStatus.ResultFound,
                TotalRecords = found.Count,
                Data = flags.HasFlag(MediaSearchFlags.NoResults) ? new List<MediaInfo>() : page(found, query.Paging).Select(p => info(p, contentTypes)).ToList()
            };
        }

        public MediaSearchHistoryResult SearchMediaHistory(MediaId mid, byte[] filter, MediaSearchFlags flags)
        {
            var p = owned(mid);
            var query = filter == null ? new Query() : new Query(filter);
            var events = p.Events.OrderByDescending(e => e.TimeUtc).ToList();
            return new MediaSearchHistoryResult
            {
                Status = events.Count == 0 ? MediaSearchResultStatus.NotFound : MediaSearchResultStatus.ResultFound,
                TotalRecords = events.Count,
                Events = flags.HasFlag(MediaSearchFlags.NoResults) ? new List<Event>() : page(events, query.Paging)
            };
        }

        public MediaInfo SetStatus(MediaId mid, MediaStatus status)
        {
            var p = owned(mid);
            p.Status = status;
            p.LastUpdateUtc = DateTime.UtcNow;
            audit(p, EventCode.MediaStatusChange, status.ToString());
            save();
            return info(p, MediaInfoComponents.None);
        }

        public MediaInfo Update(MediaId mid, MediaProperties mediaProperties, Guid[] authRequestsToDelete)
        {
            var p = owned(mid);
            p.Properties.Description = mediaProperties.Description ?? p.Properties.Description;
            p.Properties.NotBeforeUtc = mediaProperties.NotBeforeUtc;
            p.Properties.NotAfterUtc = mediaProperties.NotAfterUtc;
            p.Properties.SecurityLabelId = mediaProperties.SecurityLabelId ?? p.Properties.SecurityLabelId;
            p.Properties.SecurityLabelName = mediaProperties.SecurityLabelName ?? p.Properties.SecurityLabelName;
            p.Properties.RecipientList = mediaProperties.RecipientList ?? p.Properties.RecipientList;
            // a request is answered when it is to be deleted or its sender is made a recipient
            p.AccessRequests.RemoveAll(r => authRequestsToDelete?.Contains(r.RequestId) == true
                || p.Properties.RecipientList?.Any(x => string.Equals(x.Filter, r.From?.EmailAddress, StringComparison.OrdinalIgnoreCase)) == true);
            p.LastUpdateUtc = DateTime.UtcNow;
            audit(p, EventCode.MediaPropertyChange);
            save();
            return info(p, MediaInfoComponents.None);
        }
        #endregion
    }
}
