/*
 * Wraps a set of SOAP services (ping, media, media access, account, registration, reply and token
 * exchange) behind one connection object that builds and caches a WCF channel factory per service
 * interface. Each public call goes through callService or callServiceAsync. These reject calls
 * once disposed or after a quarantine fault, initialise the process-wide TLS and crypto settings
 * once, and create a fresh channel. They attach a per-call OpContextProvider holding a random
 * secret, cookie, client info and security token, then run the caller's lambda. When the call
 * ends, its duration is recorded as the last call and the channel is closed; failures are turned
 * into library exceptions by TranslateException. Asynchronous calls use Begin/End proxy pairs that
 * apm2tap turns into tasks, with the OperationContext passed through as the async state.
 */
using System;
using System.Collections.Generic;
using Obrabex.Common.Diagnostics;
using Obrabex.Common.Crypto;
using System.IO;
using System.Diagnostics;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Reflection;
using System.ServiceModel;
using Obrabex.Sdx.ClientServer.CommonData;
using System.Xml.Linq;
using System.Security.Cryptography.X509Certificates;
using Obrabex.Sdx.ClientServer.CommonData.Search;

using CPFaultDetail = Obrabex.Sdx.ClientServer.CSLib.cp.v1.CPFaultDetails;
using ClientPolicies = Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using DEMPolicy = Obrabex.Sdx.ClientServer.CommonData.ClientPolicies.DEMPolicy;
using Obrabex.Sdx.ClientServer.CSLib.Internal;
using Obrabex.Sdx.ClientServer.CSLib.Interfaces;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Security.Authentication;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;

namespace Obrabex.Sdx.ClientServer.CSLib
{
	public class ServiceConnection : IDisposable
	{
		/// <summary>
		/// Shared by every instance and used only by ConfirmUploadLocation to turn the service's
		/// XML reply into an UploadLocation.
		/// </summary>
		private static readonly XmlSerializer s_xmlSerializer = new XmlSerializer(typeof(Obrabex.Sdx.ClientServer.CommonData.ClientPolicies.UploadLocation));
		/// <summary>
		/// Process-wide trace source used for call start, call failure and proxy messages.
		/// </summary>
		private static readonly TraceSourceEx s_trace = TraceSourceEx.Create("CSLib", typeof(SquareTraceConvertor));
		/// <summary>
		/// Set at the end of InitializeCrypto, which returns early from then on. If that method
		/// throws first, the flag stays false and the next call runs the setup again.
		/// </summary>
		private static Boolean s_init = false;
        /// <summary>
        /// Static: once TranslateException stores a quarantine fault here, every later call on any
        /// instance rethrows it before contacting the server. No code here clears it.
        /// </summary>
        private static Exception s_quarantine = null;
        /// <summary>
        /// When set, replaces the IP of the client info copied for each call; the options object
        /// itself is not changed.
        /// </summary>
        private string _ipOverride;
		private readonly string _server;
		private readonly string _username;
		/// <summary>
		/// A private copy of the caller's secret, so the caller may dispose its own; Dispose
		/// releases this copy.
		/// </summary>
		private readonly Secret _password;
		/// <summary>
		/// Used as the send timeout whenever a call passes no timeout of its own. It is also the
		/// base that Register and RegisterKeyId extend by file size.
		/// </summary>
		private TimeSpan _timeout = TimeSpan.FromSeconds(30);
		/// <summary>
		/// Starts as true, and the public setter only accepts a non-null Boolean.
		/// </summary>
		private static bool? _enforceTlsPolicies = true;
        /// <summary>
        /// Overwritten by wrapUp at the end of every call, failed ones included, so it reflects the
        /// most recently finished call.
        /// </summary>
        private LastCallInformation _lastCall;
		private readonly ServiceConnectionOptions _options;
        private readonly WcfQuirks _wcf;
		/// <summary>
		/// One cached factory per service interface type. Every access is locked because calls may
		/// run concurrently.
		/// </summary>
		private readonly Dictionary<Type, ChannelFactory> _factories = new Dictionary<Type, ChannelFactory>();
        private Boolean _disposed;

        internal static TraceSourceEx Trace => s_trace;

		/// <summary>
		/// Read by InitializeCrypto on Windows to decide whether a failing secur32 refresh is
		/// fatal. Once initialisation has completed, later changes have no effect.
		/// </summary>
		public static Boolean EnforceTlsPolicies
		{
			get
			{
				if (_enforceTlsPolicies == null)
					InitializeCrypto();
				return _enforceTlsPolicies ?? true;
			}
			set
			{
				_enforceTlsPolicies = value;
			}
		}

		#region construction and factories
        /// <summary>
        /// When username is null or empty and a password is given, the username is taken from a
        /// token-style password. If that yields null, "anonymous@user" is used. An empty username
        /// with no password stays empty, because only null is replaced.
        /// </summary>
        public ServiceConnection(string server, string username = "anonymous@user", Secret password = null, ServiceConnectionOptions options = null)
		{
			this._server = server;
			if (null != password)
			{
				_password = password.Copy();
                if (String.IsNullOrEmpty(username))
					username = tokenToUsername(password);
			}
			this._options = options ?? new ServiceConnectionOptions();
			this._username = username ?? "anonymous@user";

			// override desktop detection for iPhone/iPad
			WcfPlatform cp = WcfQuirks.GetPlatform();
			// An iOS client running on a platform without the Windows flag has the
			// WindowsNotBlocking flag cleared before the WCF quirks are built.
			if (this._options.ClientInfo.ClientType == "iOS"
			    && !cp.HasFlag(WcfPlatform.Windows))
				cp &= ~WcfPlatform.WindowsNotBlocking;

			_wcf = new WcfQuirks(cp, _options);
		}

		/// <summary>
		/// Returns the UID part of a password of the form $token:&lt;UID&gt;:&lt;token&gt;, or null
		/// for any other password. It works on a copy so the caller's secret stays protected.
		/// </summary>
		static String tokenToUsername(Secret password)
		{
			if (null == password)
				return null;

			// prevent storing passwords in unprotected form
			using (var t = password.Copy().Unprotect())
			{
				string s = null;
				try
				{
					// Example: "$token:abc:xyz" has its second colon at index 10, so Substring(7,
					// 3) yields "abc". The search starts at index 8, so the UID must be at least
					// one character long.
					s = t.ToUnprotectedString();

					// token format: $token:<UID>:<token>
					if (s.StartsWith("$token:"))
						return s.Substring(7, s.IndexOf(':', 8) - 7);

					return null;
				}
				finally
				{
					// Wipes the temporary plain-text string whether the method returned or threw.
					Obrabex.Common.Crypto.Secret.Zeroize(s);
				}
			}
		}

		private ChannelFactory<I> createChannelFactory<I>(Uri uri, TimeSpan? timeout)
			where I: class
		{
			lock (_factories)
			{
				if (_factories.TryGetValue(typeof(I), out ChannelFactory cf))
				{
					if (cf.State != CommunicationState.Faulted && cf.State != CommunicationState.Closed
						&& (uri == null || cf.Endpoint.Address.Uri == uri) && cf.Endpoint.Binding.SendTimeout == (timeout ?? _timeout))
						return (ChannelFactory<I>)cf;
				}
			}

			// create binding
			var mv = MessageVersion.CreateVersion(EnvelopeVersion.Soap12, AddressingVersion.None);
            // The token exchange service needs WS-Addressing 1.0 headers. All other interfaces use
            // SOAP 1.2 with no addressing.
            var isTokenExchange = typeof(I) == typeof(ITokenExchangeAsync) || typeof(I) == typeof(ITokenExchange);
			if (isTokenExchange)
				mv = MessageVersion.CreateVersion(EnvelopeVersion.Soap12, AddressingVersion.WSAddressing10);

			var bindingElement = _wcf.CreateTextMessageBindingElement(mv, Encoding.UTF8);
			var cb = new CustomBinding(bindingElement, _wcf.CreateHttpsTransportBindingElement());
			cb.SendTimeout = timeout ?? _timeout;

			if (null == uri)
			{
				var server = _server ?? _options.DefaultServerName;
				uri = (
					server.Contains("/") ?
                        new UriBuilder(server)
                        : new UriBuilder("https", server, 443,
							isTokenExchange ? "/cp/tokenxhg.svc" : (_options.UseCertificateAuthentication ? "/cp/service-cert.svc" : "/cp/"))
				).Uri;
			}

			var ep = new EndpointAddress(uri);
			var factory = _wcf.CreateChannelFactory<I>(cb, ep);
			lock (_factories)
			{
				_factories[typeof(I)] = factory;
			}
			return (ChannelFactory<I>)factory;
		}
		#endregion

#region EDI calls. return type = transformed response + business error must be in faults as well
		public string Ping()
		{
			Func<IPingAsync, string> action = new Func<IPingAsync, string>(proxy => proxy.Ping());
			return this.callService(action);
		}

		/// <summary>
		/// The OperationContext handed in by callServiceAsync is passed as the Begin state, so
		/// apm2tap can restore it while EndPing runs.
		/// </summary>
		public Task<string> PingAsync()
		{
			return callServiceAsync<IPingAsync, string>((proxy, context) =>
				apm2tap<string>(iar => proxy.BeginPing(iar, context), proxy.EndPing)
			);
		}
		#endregion

		#region Media-related EDI calls

        /// <summary>
        /// The reply is passed through normalize, the same post-processing AccessMediaAsync and
        /// AccessMediaEx use.
        /// </summary>
        public MediaAccessInfo AccessMedia(MediaId mediaId)
		{
			return callService<IMediaAccessAsync, MediaAccessInfo>(proxy => normalize(proxy.AccessMedia(mediaId)));
		}

		public async Task<MediaAccessInfo> AccessMediaAsync(MediaId mediaId)
		{
			var info = await callServiceAsync<IMediaAccessAsync, MediaAccessInfo>((proxy, context) =>
				apm2tap<MediaAccessInfo>(iar => proxy.BeginAccessMedia(mediaId, iar, context), proxy.EndAccessMedia)
			).ConfigureAwait(false);
			return normalize(info);
		}

        public MediaAccessInfo AccessMediaEx(MediaAccessRequest request)
        {
            // When none of the five extended request fields is set, the plain AccessMedia call is
            // used with just the media id.
            if (request.AcceptedPolicyIds == null 
                && request.IntendedRecipients == null 
                && request.PacketData == null 
                && request.RequestIntents == null
                && request.RecipientAccessCode == null)
                return this.AccessMedia(request.MediaId);

			return callService<IMediaAccessAsync, MediaAccessInfo>(proxy => normalize(proxy.AccessMediaEx(request)));
        }

		public DownloadLocationInfo GetDownloadLocation(MediaAccessRequest request)
		{
			return callService<IMediaAccessAsync, DownloadLocationInfo>(proxy => proxy.GetDownloadLocation(request));
		}

		public PolicyNote[] GetPolicyNotes(MediaId mid, string[] policyNoteIds)
		{
			return callService<IMediaAccessAsync, PolicyNote[]>(proxy => proxy.GetPolicyNotes(mid, policyNoteIds));
		}

		public void SendWebReaderLink(MediaId mid, UserRegistrationInfo regInfo)
		{
			callService<IMediaAccessAsync>(proxy => proxy.SendWebReaderLink(mid, regInfo));
		}

		public Boolean IsKnownMedia(IsKnownMediaRequest par)
		{
			return callService<IMediaAccessAsync, Boolean>(proxy => proxy.IsKnownMedia(par));
		}

		public ClientPolicies.UploadLocation ConfirmUploadLocation(ClientPolicies.DEMType demType, MediaId mid, MediaProperties mediaProperties, MediaContents contents)
		{
			return callService<IMediaAsync, ClientPolicies.UploadLocation>(proxy =>
			{
                // The content type is always sent as application/octet-stream. The XML reply is
                // written to a string and read back through the static serializer.
                var xml = proxy.ConfirmUploadLocation(demType, mid, "application/octet-stream", mediaProperties, contents);
				var sb = new StringBuilder();
				using (XmlWriter xw = XmlWriter.Create(sb))
					xml.WriteTo(xw);

				using (XmlReader xr = XmlReader.Create(new StringReader(sb.ToString())))
					return (ClientPolicies.UploadLocation)s_xmlSerializer.Deserialize(xr);
			});
		}

		public WebRequestInfo MultiPartGetUpload(String multipartUri, String contentType, Int32 partNo, UploadPart part)
		{
			return callService<IMediaAsync, WebRequestInfo>(proxy =>
				proxy.MultiPartGetUpload(multipartUri, contentType, partNo, part)
			);
		}

		public WebRequestInfo MultiPartComplete(String multipartUri, UploadPart[] parts)
		{
			return callService<IMediaAsync, WebRequestInfo>(proxy =>
				proxy.MultiPartComplete(multipartUri, parts)
			);
		}

		public void MultiPartAbort(String multipartUri)
		{
			callService<IMediaAsync>(proxy =>
				proxy.MultiPartAbort(multipartUri)
			);
		}

        public MediaEncryptedKeys GetEncryptionKeys()
		{
			Func<IMediaAsync, MediaEncryptedKeys> action = new Func<IMediaAsync, MediaEncryptedKeys>(proxy => proxy.GetEncryptionKeys());

			return this.callService(action);
		}

		public MediaInfo Register(ClientPolicies.DEMType demType, MediaId mid, MediaProperties mediaProperties, Secret key, MediaContents contents)
		{
			var timeout = _timeout;
			// Each file gets extra time of one millisecond per ten bytes, using integer division.
			// For example, a 1,000,000 byte file adds 100,000 ms, so the default 30 s becomes 130
			// s. An empty or missing file keeps the plain timeout.
			if (contents?.FileInfo != null && contents.FileInfo.Length != 0)
				timeout = timeout.Add(TimeSpan.FromMilliseconds(contents.FileInfo.Length / 10));
			return callService<IMediaAsync, MediaInfo>(proxy =>
				proxy.Register(demType, MediaFlags.None, mid, mediaProperties, SecretSerializerXmlContext.ToBinary(key, SecretProtection.None), contents),
                timeout
			);
		}

        /// <summary>
        /// Same timeout scaling as Register, but the key is sent by its id instead of as serialized
        /// key material.
        /// </summary>
        public MediaInfo RegisterKeyId(ClientPolicies.DEMType demType, MediaId mid, MediaProperties mediaProperties, String keyId, MediaContents contents)
        {
            var timeout = _timeout;
            if (contents?.FileInfo != null && contents.FileInfo.Length != 0)
                timeout = timeout.Add(TimeSpan.FromMilliseconds(contents.FileInfo.Length / 10));
            return callService<IMediaAsync, MediaInfo>(proxy =>
                proxy.RegisterKeyId(demType, MediaFlags.None, mid, mediaProperties, keyId, contents),
                timeout
            );
        }

		public MediaSearchResult Search(Query filter, MediaInfoComponents components)
		{
            return this.Search(filter, components, MediaSearchFlags.None);
		} // Search

		public MediaSearchResult Search(Query filter, MediaInfoComponents components, MediaSearchFlags flags)
		{
			// A null filter is sent as null; otherwise the query is serialized before the call.
			return callService<IMediaAsync, MediaSearchResult>(proxy => proxy.Search(filter?.Serialize(), components, flags));
		} // Search

        public MediaSearchHistoryResult SearchMediaHistory(MediaId id, Query filter, MediaSearchFlags flags)
        {
            return callService<IMediaAsync, MediaSearchHistoryResult>(proxy => proxy.SearchMediaHistory(id, filter?.Serialize(), flags));
        }

		public MediaInfo UpdateProperties(MediaId mid, MediaProperties mp)
		{
			return callService<IMediaAsync, MediaInfo>(proxy => proxy.Update(mid, mp, null));
		} // UpdateProperties

		public void Delete(MediaId mid)
		{
			callService<IMediaAsync>(proxy => proxy.Delete(mid));
		} // Delete

		public MediaInfo UpdateProperties(MediaId mid, MediaProperties mp, Guid[] requestsToDelete)
		{
			return callService<IMediaAsync, MediaInfo>(proxy => proxy.Update(mid, mp, requestsToDelete));
		} // UpdateProperties

		public MediaInfo SetMediaStatus(MediaId mid, MediaStatus status)
		{
			return callService<IMediaAsync, MediaInfo>(proxy => proxy.SetStatus(mid, status));
		} // SetMediaStatus

		#endregion Media-related calls

		#region CCT/legacy support methods
		public MediaInfo Register(ClientPolicies.DEMType demType,
			MediaId mid,
			MediaProperties mediaProperties,
			SecretSerializerProtected key,
			MediaContents contents)
		{
			return Register(demType, mid, mediaProperties, key?.Secret, contents);
		}

		public Guid SendAccessRequest(MediaId mid, String message, Boolean notifyOnDecision)
		{
			return callService<IMediaAccessAsync, Guid>(proxy => proxy.SendAccessRequest(mid, message, notifyOnDecision));
		}

		public MediaInfo FindMedia(MediaId id, MediaInfoComponents components)
		{
			return FindMedia(id, components, MediaSearchFlags.None);
		}

		public MediaInfo FindMedia(MediaId id, MediaInfoComponents components, MediaSearchFlags flags)
		{
            // Searches for a single mediaID match. A media is returned only when the status is
            // ResultFound and exactly one item comes back; otherwise the result is null.
            var filter = new Query(new Expression(Operator.And, new GuidMatchClause("mediaID", id.MediaGuid)));
			MediaSearchResult result = this.Search(filter, components, flags);

			if (result.Status == MediaSearchResultStatus.ResultFound)
				if (result.Data?.Count == 1)
					return result.Data[0];

			return null;
		} // FindMedia
        #endregion

		#region Account management
		/// <summary>
		/// Saves user settings/preferences.
		/// </summary>
		public string SaveUserSettings(byte[] xml)
		{
			return callService<IAccountAsync, string>(proxy => proxy.SaveUserSettings(xml));
		}

		public string GetLoginUri(string upn, Uri returnUrl = null, Secret tekey = null)
		{
			// The optional key is copied, unprotected and sent as a byte array. A null key sends
			// null.
			return callService<IAccountAsync, string>(proxy => proxy.GetLoginUri(upn, returnUrl?.AbsoluteUri, tekey?.Copy().Unprotect().ToArray()));
		}

		public UserBriefDetails GetUserDetails()
		{
			Func<IAccountAsync, UserBriefDetails> action = new Func<IAccountAsync, UserBriefDetails>(proxy => proxy.GetUserDetails());

			return this.callService(action);
		}

		public ServiceInfo GetService(ServiceType serviceType, ServiceParameters serviceParameters)
		{
			// The async proxy is cast to the synchronous IAccount to reach the three-argument
			// GetService overload; the null last argument is the same slot GetServiceVia fills.
			return callService<IAccountAsync, ServiceInfo>(proxy => ((IAccount)proxy).GetService(serviceType, serviceParameters, null));
		}

		public ServiceInfo GetServiceVia(ServiceType serviceType, ServiceParameters serviceParameters, string via)
		{
			return callService<IAccountAsync, ServiceInfo>(proxy => ((IAccount)proxy).GetService(serviceType, serviceParameters, via));
		}
        
		public Task<SynchronisationUpdate> SynchronizeAsync(SynchronisationVersion previousVersion, string[] activePolicyIds = null)
		{
			// The callback is async so the update can be awaited from the APM pair and then
			// patched by patchUpUpdate before it is returned.
			return callServiceAsync<IAccountAsync, SynchronisationUpdate>(async (proxy, context) =>
				patchUpUpdate(await apm2tap(iar => proxy.BeginSynchronize(previousVersion, activePolicyIds, iar, context), proxy.EndSynchronize)
					.ConfigureAwait(false))
			);
		}

        public SynchronisationUpdate Synchronize(SynchronisationVersion previousVersion, string[] activePolicyIds)
        {
            return this.callService<IAccountAsync, SynchronisationUpdate>((proxy) =>
                patchUpUpdate(proxy.Synchronize(previousVersion, activePolicyIds))
            );
        }

		/// <summary>
		/// Post-processes every synchronisation update, sync or async. A zero RetryPeriodSec
		/// becomes 3600. Only the first policy of type "DEMPolicy" is inspected. If its ClientType
		/// is null and the options name a client type, that type is written in and the policy data
		/// is serialized again.
		/// </summary>
		private SynchronisationUpdate patchUpUpdate(SynchronisationUpdate res)
		{
			if (res.RetryPeriodSec == 0)
				res.RetryPeriodSec = 3600;
			var p = res.NewPolicies?.FirstOrDefault(x => x.PolicyType == "DEMPolicy");
			if (null != p)
			{
				var dp = ClientPolicies.Policy.Deserialize<DEMPolicy>(p.Data);
				if (null != dp)
				{
					if (null == dp.ClientType)
					{
						var pname = _options?.ClientInfo?.ClientType;
						if (pname != null)
						{
							dp.ClientType = pname;
							p.Data = dp.Serialize();
						}
					}
				}
			}

			return res;
		}

		public UserAccountInfo[] CanBeProxyOf()
		{
			Func<IAccountAsync, UserAccountInfo[]> action = new Func<IAccountAsync, UserAccountInfo[]>(proxy => proxy.CanBeProxyOf());

			return this.callService(action);
		}

		public void ChangePassword(SecretSerializerProtected oldPassword, SecretSerializerProtected newPassword)
		{
			// Both secrets are converted to unprotected strings for the request. The third
			// argument is always null here.
			callService<IAccountAsync>(proxy => proxy.ChangePassword(SecretSerializerXmlContext.ToUnprotectedString(oldPassword.Secret), SecretSerializerXmlContext.ToUnprotectedString(newPassword.Secret), null));
		} // ChangePassword

		public UserAccessSettings GetUserAccessSettings()
		{
			Func<IAccountAsync, UserAccessSettings> action = new Func<IAccountAsync, UserAccessSettings>(proxy => proxy.GetUserAccessSettings());

			return this.callService(action);
		}

		public void SetUserAccessSettings(UserAccessSettings settings)
		{
			this.callService<IAccountAsync>((proxy) => proxy.SetUserAccessSettings(settings));
		}

		public string GetToken(TokenRequest request)
		{
			return this.callService<IAccountAsync, string>((proxy) => ((IAccount)proxy).GetToken(request, null));
		}

		/// <summary>Invalidates logged in devices on sign-out</summary>
		/// <param name="deviceIds">Optional list of devices to be signed-out. Signs out current device if null.</param>
		public void Logout(String[] deviceIds)
		{
			callService<IAccountAsync>(proxy => proxy.Logout(deviceIds));
		}

		public void Logout()
		{
			this.callService<IAccountAsync>((proxy) => proxy.Logout(null));
		}

		public DeviceInfo[] ListDevices()
		{
			Func<IAccountAsync, DeviceInfo[]> action = new Func<IAccountAsync, DeviceInfo[]>(proxy => proxy.ListDevices());
			return this.callService(action);
		}

		public string GetTokenVia(TokenRequest request, string via)
		{
			return this.callService<IAccountAsync, string>((proxy) => ((IAccount)proxy).GetToken(request, via));
		}

		public byte[] GetTicket(string nonce, string serviceName, string returnUrl)
		{
			return this.callService<IAccountAsync, byte[]>((proxy) => ((IAccount)proxy).GetTicket(nonce, serviceName, returnUrl, null));
		}

		public byte[] GetTicketVia(string nonce, string serviceName, string returnUrl, string via)
		{
			return this.callService<IAccountAsync, byte[]>((proxy) => ((IAccount)proxy).GetTicket(nonce, serviceName, returnUrl, via));
		}

		public TokenInfo VerifyToken(string token)
		{
			return this.callService<IAccountAsync, TokenInfo>((proxy) => proxy.VerifyToken(token));
		}

		public DateTime? RequestDeletion(AccountDeletionRequest request)
		{
			return this.callService<IAccountAsync, DateTime?>(proxy => proxy.RequestDeletion(request));
		} // RequestDeletion

		public SiteInformation Registration_GetSiteInformation()
		{
			Func<IAccountRegistrationAsync, SiteInformation> action = new Func<IAccountRegistrationAsync, SiteInformation>(proxy => proxy.GetSiteInformation());

			return this.callService(action);
		}

		public AccountUpdateResult Registration_CreateAccount(UserRegistrationInfo userAccountInfo, SecurityQuestion[] securityQuestions, String password, String invitation,
		CaptchaInput captchaInput, Boolean termsAccepted)
		{
			// The plain password is wrapped in a Secret only to reach the same unprotected-string
			// conversion ChangePassword uses.
			return callService<IAccountRegistrationAsync, AccountUpdateResult>(
				proxy => proxy.CreateAccount(userAccountInfo, securityQuestions, SecretSerializerXmlContext.ToUnprotectedString(Secret.FromString(password)), invitation, captchaInput, termsAccepted)
			);
		}

		public PasswordPolicyInfo Registration_GetPasswordPolicy(Guid? organizationId)
		{
			return callService<IAccountRegistrationAsync, PasswordPolicyInfo>(
				proxy => proxy.GetPasswordPolicy(organizationId)
			);
		} // Registration_GetPasswordPolicy

		public InvitationDetails Registration_GetInvitationDetails(string invitation)
		{
			return callService<IAccountRegistrationAsync, InvitationDetails>(
				proxy => proxy.GetInvitationDetails(invitation)
			);
		} // Registration_GetInvitationDetails

		public AdditionalInformationRequired Registration_GetAdditionalInfoRequirements(String email, String countryCode = null)
		{
			return callService<IAccountRegistrationAsync, AdditionalInformationRequired>(
				proxy => ((IAccountRegistration)proxy).GetAdditionalInfoRequirements(email, countryCode)
			);
		} // Registration_GetAdditionalInfoRequirements

		public CaptchaInfo Registration_GenerateCaptcha(string email, int width, int height, bool bmpFormat)
		{
			return callService<IAccountRegistrationAsync, CaptchaInfo>(
				proxy => proxy.GenerateCaptcha(email, width, height, bmpFormat)
			);
		} // Registration_GenerateCaptcha

		public AccountUpdateResult Registration_ResetPassword(String email, CaptchaInput captchaInfo)
		{
			return callService<IAccountRegistrationAsync, AccountUpdateResult>(
				proxy => proxy.ResetPassword(email, captchaInfo)
			);
		} // Registration_ResetPassword

		public void Registration_Activate(string activationCode, ActivationParameters optParams)
		{
			callService<IAccountRegistrationAsync>(
				proxy => proxy.Activate(activationCode, optParams)
			);
		} // Registration_Activate

		public ActivationInfo Registration_GetActivationInfo(string activationCode)
		{
			return callService<IAccountRegistrationAsync, ActivationInfo>(
				proxy => proxy.GetActivationInfo(activationCode)
			);
		} // Registration_GetActivationInfo

        /// <summary>
        /// Works in two steps. First it asks the account service for reply info and requires an
        /// absolute https address. Then it calls the reply service at that address, using the reply
        /// token in place of the stored password. The returned link must also be absolute https, or
        /// a UI-friendly exception is thrown.
        /// </summary>
        public string GetWebReplyUrl()
        {
			var info = callService<IAccountAsync, MediaReplyInfo>(proxy => proxy.GetWebReplyInfo(), callerName: "GetWebReplyInfo");

			if (!Uri.TryCreate(info?.WebAccessServiceUrl, UriKind.Absolute, out Uri uri) || uri.Scheme != "https")
				throw CreateFriendlyException("Message composing is disabled.");

			var link = callService<IReplyService, string>(proxy => proxy.GetComposeNewUrl(info.UserId),
                serverUri: uri, passwordOverride: Secret.FromString(info.ReplyToken));

			if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Scheme != "https")
				throw CreateFriendlyException("Cannot compose a new message.");

			return link;
        }

		public string GetWebReplyUrl(string medialabel, MediaAccessInfo info, byte[] originalMessageBody, Boolean replyAll = true)
        {
			// A NoPrint or SDesktop restriction whose value is null or anything but "0" blocks
			// attachments; for example, NoPrint = "1" causes the original body to be stripped of
			// attachments.
			var noAttachment = false;
            if (info.RestrictionList != null)
				foreach (var r in info.RestrictionList)
					switch (r.Id)
					{
                        case "NoPrint":
							noAttachment |= r.Value == null || r.Value != "0";
							break;
                        case "SDesktop":
							noAttachment |= r.Value == null || r.Value != "0";
							break;
					}

			// attachment not allowed by source media
			if (noAttachment && null != originalMessageBody)
				originalMessageBody = CommonData.MimeStripper.StripMessageBody(originalMessageBody);

			// For reply-to-sender only, the To and Cc headers are filtered out of the original
			// message; the predicate keeps every other header.
			if (null != originalMessageBody && !replyAll)
				using (var mh = new MemoryStream(originalMessageBody))
				using (var bh = new MemoryStream())
				{
					CommonData.MimeStripper.Strip(mh, bh, (hdr, value) => !hdr.Equals("To", StringComparison.OrdinalIgnoreCase) && !hdr.Equals("Cc", StringComparison.OrdinalIgnoreCase), false);
					originalMessageBody = bh.ToArray();
				}

			// Summary of the original media sent to the reply service; the creator and media id
			// fields stay null when the access info lacks them.
			var oi = new OriginalMessageInfo
			{
				ClassificationDisplayName = info.ClassificationDisplayName,
				CreatorEmail = info.CreatorInfo?.EmailAddress,
				CreatorDisplayName = info.CreatorInfo?.DisplayName,
				CreatorUpn = info.CreatorInfo?.UserPrincipalName,
				Description = info.Description,
				MediaId = info.Id == null ? null : new MediaIdReader() { MediaGuid = info.Id.MediaGuid, OrganizationId = info.Id.OrganizationId, ServerName = info.Id.ServerName },
				MessageBody = originalMessageBody,
				Sensitivity = info.Sensitivity,
				ToUserId = info.UserInfo == null ? default : info.UserInfo.UserId,
				MediaLabel = medialabel,
				RegistrationUtc = info.RegistrationUtc
			};

			// The reply info carried by the media is used unless it is missing or already expired,
			// in which case fresh info is fetched from the account service.
			var ri = info.ReplyInfo;

			// reply not supported, or expired
			if (ri == null || ri.ExpirationUtc <= DateTime.UtcNow)
				ri = callService<IAccountAsync, MediaReplyInfo>(proxy => proxy.GetWebReplyInfo(), callerName: "GetWebReplyInfo");

			if (ri == null || !Uri.TryCreate(ri.WebAccessServiceUrl, UriKind.Absolute, out Uri uri) || uri.Scheme != "https")
				throw CreateFriendlyException("Message composing is disabled.");

			var link = callService<IReplyService, string>(proxy => proxy.GetWebReplyUrl(oi), serverUri: uri, passwordOverride: Secret.FromString(ri.ReplyToken));
            if (!Uri.TryCreate(link, UriKind.Absolute, out uri) || uri.Scheme != "https")
                throw CreateFriendlyException("Cannot reply to this message.");

			return link;
        }

        /// <summary>
        /// Only checks that the root element is named Assertion in a namespace starting with
        /// urn:oasis:names:tc:SAML; the assertion's content and signature are not checked here.
        /// </summary>
        public string ExchangeSamlAssertion(byte[] samlAssertion, TokenRequest request)
        {
            // load SAML XML
            var xsaml = XDocument.Load(new MemoryStream(samlAssertion, false));

            // root should be Assertion
            if (xsaml.Root?.Name.LocalName != "Assertion" 
                || !xsaml.Root.Name.Namespace.NamespaceName.StartsWith("urn:oasis:names:tc:SAML"))
                throw new ArgumentOutOfRangeException(nameof(samlAssertion), "Invalid SAML assertion specified");

            var sat = new Saml2AssertionToken
            {
                SamlAssertion = samlAssertion
            };

            // Passing the SAML token skips the default username token. The ITokenExchangeAsync
            // interface also selects the tokenxhg.svc endpoint and WS-Addressing.
            return this.callService<ITokenExchangeAsync, string>((proxy) => proxy.GetToken(request), token: sat);
        }

		#endregion

		/// <summary>
		/// Expects a non-null info. Creator and user records with an empty UPN are dropped. With
		/// certificate authentication, an RSA-wrapped key is decrypted with the user certificate
		/// before the info is returned.
		/// </summary>
		private MediaAccessInfo normalize(MediaAccessInfo info)
		{
			if (info.CreatorInfo != null && String.IsNullOrEmpty(info.CreatorInfo.UserPrincipalName))
				info.CreatorInfo = null;

			if (info.UserInfo != null && String.IsNullOrEmpty(info.UserInfo.UserPrincipalName))
				info.UserInfo = null;

			if (null != info.Key && _options.UseCertificateAuthentication
				&& EncryptionKeyHelper.IsRSA(EncryptionKeyHelper.GetAlgorithm(info.Key)))
				info.Key = EncryptionKeyHelper.DecryptWithCertificate(_options.UserCertificate, info.Key);

			return info;
		}

        public String UserName => _username;
		/// <summary>
		/// Applied through createClientInfo to every later call of this instance.
		/// </summary>
		public String IPAddressOverride
        {
            get { return _ipOverride; }
            set { _ipOverride = value; }
        }
        /// <summary>
        /// Changing this value makes cached factories with the old send timeout stale, so the next
        /// call per interface builds a new one.
        /// </summary>
        public TimeSpan Timeout
        {
            get
            {
                return _timeout;
            }
            set
            {
                _timeout = value;
            }
        }
		public ServiceConnectionOptions Options => _options;

		/// <summary>
		/// Returns whatever wrapUp stored last, or null before the first call.
		/// </summary>
		public LastCallInformation GetLastCallInformation() => _lastCall;

		#region Private methods
        /// <summary>
        /// Sets process-wide state: HTTPS protocol flags, crypto settings from the registry, and
        /// the delegate that lets SecretSerializerXmlContext find the current call's secret. The
        /// TLS tuning runs only on Windows. It is called at the start of every service call but
        /// does the work only once.
        /// </summary>
        public static void InitializeCrypto()
		{
            if (s_init)
                return;

            // default is TLS 1.0 only which is too weak for HTTPS
	        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

	        CryptoFactory.InitializeFromRegistry();

			// Looks up the OpContextProvider that callService adds to the current
			// OperationContext, so serialisation during a call uses that call's secret.
			SecretSerializerXmlContext.OpContextProvider = () => OperationContext.Current?.Extensions.Find<OpContextProvider>()?.Secret;

			var patched = false;
			if (CryptoFactory.IsWindows)
            {
				// If the secur32 refresh fails, the Enforce registry value decides the outcome:
				// missing or non-zero throws a UI-friendly exception, and zero continues
				// unpatched. On Mono or in a 32-bit process the key is read under Software,
				// otherwise under Wow6432Node.
				if (EnforceTlsPolicies)
                {
					try
                    {
						TlsCryptoConfig.RefreshSecur32();
						patched = true;
                    }
                    catch(Exception)
                    {
						var enforce = (Int32?)Microsoft.Win32.Registry.GetValue((CryptoFactory.IsMono || IntPtr.Size == 4 ? @"HKEY_LOCAL_MACHINE\Software" : @"HKEY_LOCAL_MACHINE\Software\Wow6432Node") + @"\Obrabex\Schannel", "Enforce", 1);
						if ((enforce ?? 1) != 0)
							throw CreateFriendlyException("SECUR32.DLL is missing in the application directory. Please reinstall the application and try again.");
					}
                }

		        // patch OS flags for .NET 4.0
                if (false == patched && ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3)
			        && !ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Tls12))
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

				try
				{
					// Any failure from here on is swallowed, leaving the protocol flags as last
					// assigned.
					SecurityProtocolType sp = ServicePointManager.SecurityProtocol;

					// configure from registry
					var mode = (Int32?)Microsoft.Win32.Registry.GetValue((Marshal.SizeOf(typeof(IntPtr)) > 4 ? @"HKEY_LOCAL_MACHINE\Software\Wow6432Node\Obrabex\Schannel" : @"HKEY_LOCAL_MACHINE\Software\Obrabex\Schannel"), "mode", null);
					// When a "mode" value exists, the set is reset to TLS 1.2, and mode 0 or 2
					// adds TLS 1.1. For example, mode 0 gives TLS 1.2 and 1.1; if the OS then
					// reports TLS 1.1 disabled, only TLS 1.2 remains.
					if (mode != null)
					{
						sp = SecurityProtocolType.Tls12;
						if (mode == 0 || mode == 2)
							sp |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11;
					}
					ServicePointManager.SecurityProtocol = sp;

					// drop protocols disabled in the OS
					var protocols = new[]
					{
						new { Protocol = "SSL 3.0", Flag = SecurityProtocolType.Ssl3 },
						new { Protocol = "TLS 1.0", Flag = SecurityProtocolType.Tls },
						new { Protocol = "TLS 1.1", Flag = SecurityProtocolType.Tls11 },
						new { Protocol = "TLS 1.2", Flag = SecurityProtocolType.Tls12 },
					};
					// Clears each flag whose protocol TlsCryptoConfig reports as disabled.
					foreach (var p in protocols)
						if (TlsCryptoConfig.IsProtocolEnabled(p.Protocol, false) == false)
							sp &= ~p.Flag;
					ServicePointManager.SecurityProtocol = sp;
				}
                catch(Exception)
                {
                }
            }

            s_init = true;
		}

	    #region APM to TAP
		/// <summary>
		/// Turns a Begin/End pair into a task. Begin runs at once with a callback that completes
		/// the task from End. OperationCanceledException becomes a cancelled task and any other
		/// exception a faulted one. An exception thrown by begin itself escapes this method
		/// directly.
		/// </summary>
		private static Task<R> apm2tap<R>(Func<AsyncCallback, IAsyncResult> begin, Func<IAsyncResult, R> end)
		{
	        var  tcs = new TaskCompletionSource<R>();
			begin(iar =>
			{
				var prev = OperationContext.Current;
                try
                {
					// The async state must be the OperationContext of the call, as passed by the
					// callers; End runs under it, and the previous context is put back afterwards.
					OperationContext.Current = (OperationContext)iar.AsyncState;
                    tcs.TrySetResult(end(iar));
                }
                catch(OperationCanceledException)
                {
                    tcs.TrySetCanceled();
                }
                catch(Exception e)
                {
                    tcs.TrySetException(e);
                }
                finally
                {
                    OperationContext.Current = prev;
                }
			});
			return tcs.Task;
		}
		#endregion

		/// <summary>
		/// Draws 16 random bytes, which become both the request id in the cookie and, hashed with
		/// SHA-256 together with the client cookie, a per-call secret. For IReplyService no secret
		/// is made and null is returned.
		/// </summary>
		private static Secret createSecret<I>(ClientInfo ci, out String cookie)
		{
            cookie = null;
			using (var sha256 = CryptoFactory.CreateSHA256())
			{
                var bytes = new byte[16];
                CryptoFactory.Random.GetBytes(bytes);
                var guid = new Guid(bytes);
                
				sha256.TransformBlock(bytes, 0, bytes.Length, bytes, 0);
				var cookieBytes = Encoding.UTF8.GetBytes(ci.Cookie ?? String.Empty);
				sha256.TransformFinalBlock(cookieBytes, 0, cookieBytes.Length);

				var secret = (typeof(I) != typeof(IReplyService)
					? Secret.FromByteArray(sha256.Hash, SecretProtection.None).Protect() : null);

				var gs = guid.ToString();

                // The cookie has the form "RequestId=01/" followed by the GUID built from the
                // random bytes; wrapUp wipes it when the call ends.
                cookie = "RequestId=01/" + gs;
				guid = Guid.Empty;
				Secret.Zeroize(bytes);
				return secret;
            }
        }

		/// <summary>
		/// The UIFriendly flag tells TranslateException to keep this message instead of the generic
		/// internal-error text.
		/// </summary>
		internal static InvalidOperationException CreateFriendlyException(string message) =>
			new InvalidOperationException(message) { Data = { ["UIFriendly"] = true } };

		/// <summary>
		/// Adapts a void call to the value-returning overload by returning a dummy 1.
		/// </summary>
		void callService<I>(Action<I> callback, TimeSpan? timeout = null, Uri serverUri = null, Secret passwordOverride = null, SecurityTokenBase token = null, [CallerMemberName] string callerName = "")
			where I : class
		{
			callService<I, int>((p) => { callback(p); return 1; }, timeout, serverUri, passwordOverride, token, callerName);
		}

		/// <summary>
		/// Runs one synchronous call. It first checks disposal and quarantine and initialises
		/// crypto, then creates a new channel from the cached factory. Inside an
		/// OperationContextScope it attaches the call's context, runs the callback, and always
		/// records stats and closes the channel.
		/// </summary>
		T callService<I, T>(Func<I, T> callback, TimeSpan? timeout = null, Uri serverUri = null, Secret passwordOverride = null, SecurityTokenBase token = null, [CallerMemberName] string callerName = "")
			where I : class
		{
            throwIfDisposed();

			// failed to launch DLL, authentication failure, etc.
			if (null != s_quarantine)
				throw s_quarantine;

			InitializeCrypto();

			// Interface name plus calling member, e.g. "IMediaAsync.Search", used for tracing and
			// as the fallback SOAP action when translating a failure.
			var cn = typeof(I).Name + "." + callerName;
            var sw = Stopwatch.StartNew();

			var lastCallInformation = new LastCallInformation();
			lastCallInformation.StartedTime = DateTime.UtcNow;

			// Each call gets its own copy of the client info, so the IP override never changes the
			// shared options.
			var ci = createClientInfo();
			var chnl_fac = createChannelFactory<I>(serverUri, timeout);
        	var action = cn;
        	CallStats cp = null;

	        String cookie;
			using (var secret = createSecret<I>(ci, out cookie))
	        {
		        var chnl = chnl_fac.CreateChannel();
		        var ob = chnl as ICommunicationObject;
		        try
		        {
			        s_trace.Trace(CsLibEventId.CPMakingCall2, cn, chnl_fac.Endpoint.Address);

			        using (new OperationContextScope((IContextChannel) chnl))
			        {
				        // Without an explicit token, a username token is built from the stored
				        // password or the override. The password is serialized with the per-call
				        // secret.
				        if (null == token)
					        token = new UsernameToken(_username, SecretSerializerXmlContext.ToXmlString(passwordOverride ?? _password, SecretProtection.None, secret));

                        // The context extension carries the secret, token, client info, cookie and
                        // web-request patcher for the rest of the call; it also supplies the call
                        // stats read afterwards.
                        var ctx = new OpContextProvider(secret, token, ci, cookie, _wcf.CreateWebRequestPatcher());
			            OperationContext.Current.Extensions.Add(ctx);

			            try
			            {
				            return callback((I) chnl);
			            }
			            finally
			            {
				            // Captured inside the scope, before it is disposed, so a failure can
				            // be translated with the real SOAP action.
				            action = OperationContext.Current.OutgoingMessageHeaders.Action;
				            cp = ctx.GetStats();
			            }
		            }
		        }
		        catch (Exception ex)
		        {
			        s_trace.Trace(CsLibEventId.CPCallFailed2, cn, ex);

			        // TranslateException returns the same object when it has nothing to map; a
			        // bare rethrow then keeps the original stack trace.
			        var ex2 = TranslateException(ex, action);
			        if (ex == ex2)
				        throw;
			        throw ex2;
		        }
		        finally
		        {
			        // Runs for success and failure alike, so the last call information and channel
			        // cleanup never depend on the outcome.
			        wrapUp(sw, lastCallInformation, cookie, cp, ob);
		        }
	        }
		}

		/// <summary>
		/// Same sequence as the synchronous callService. It uses a flowing scope so the
		/// OperationContext survives the await, and hands that context to the callback for use as
		/// the Begin state.
		/// </summary>
		async Task<T> callServiceAsync<I, T>(Func<I, OperationContext, Task<T>> callback,	TimeSpan? timeout = null, Uri serverUri = null, 
			Secret passwordOverride = null, SecurityTokenBase token = null, [CallerMemberName] string callerName = "")
			where I : class
		{
			throwIfDisposed();

			// failed to launch DLL, authentication failure, etc.
			if (null != s_quarantine)
				throw s_quarantine;

			InitializeCrypto();

			var cn = typeof(I).Name + "." + callerName;
			var sw = Stopwatch.StartNew();

			var lastCallInformation = new LastCallInformation();
			lastCallInformation.StartedTime = DateTime.UtcNow;

			var ci = createClientInfo();
			var chnl_fac = createChannelFactory<I>(serverUri, timeout);
			var action = cn;
			CallStats cp = null;

			String cookie;
			using (var secret = createSecret<I>(ci, out cookie))
			{
				var chnl = chnl_fac.CreateChannel();
				var ob = chnl as ICommunicationObject;
				try
				{
					s_trace.Trace(CsLibEventId.CPMakingCall2, cn, chnl_fac.Endpoint.Address);

					using (var tcontext = new FlowingOperationContextScope((IContextChannel)chnl))
					{
						if (null == token)
							token = new UsernameToken(_username, SecretSerializerXmlContext.ToXmlString(passwordOverride ?? _password, SecretProtection.None, secret));

                        var ctx = new OpContextProvider(secret, token, ci, cookie, _wcf.CreateWebRequestPatcher());
						OperationContext.Current.Extensions.Add(ctx);

						try
						{
							// ContinueOnScope resumes inside tcontext so the finally block can
							// still read the current context's headers and stats.
							return await callback((I)chnl, OperationContext.Current).ContinueOnScope(tcontext);
						}
						finally
						{
                            action = OperationContext.Current.OutgoingMessageHeaders.Action;
                            cp = ctx.GetStats();
						}
					}
				}
				catch (Exception ex)
				{
					s_trace.Trace(CsLibEventId.CPCallFailed2, cn, ex);

					var ex2 = TranslateException(ex, action);
					if (ex == ex2)
						throw;
					throw ex2;
				}
				finally
				{
					wrapUp(sw, lastCallInformation, cookie, cp, ob);
				}
			}
		}

        /// <summary>
        /// Closes a channel or factory gracefully. Communication and timeout errors fall back to
        /// Abort and are swallowed. Any other error aborts and is rethrown, so Dispose is skipped
        /// in that case.
        /// </summary>
        private static void ditch(ICommunicationObject ob)
        {
	        if (null != ob)
	        {
		        try
		        {
			        ob.Close();
		        }
		        catch (CommunicationException)
		        {
			        ob.Abort();
		        }
		        catch (TimeoutException)
		        {
			        ob.Abort();
		        }
		        catch (Exception)
		        {
			        ob.Abort();
			        throw;
		        }
		        (ob as IDisposable)?.Dispose();
	        }
        }

		/// <summary>
		/// Wipes the cookie string, stores the duration and server time (null when no stats were
		/// captured) as the instance's last call, and closes the channel.
		/// </summary>
		void wrapUp(Stopwatch sw, LastCallInformation lastCallInformation, string cookie, CallStats cp, ICommunicationObject ic)
		{
			Secret.Zeroize(cookie);
			lastCallInformation.Duration = sw.Elapsed;
			lastCallInformation.ServerTimeUtc = cp?.ServerTime;
			_lastCall = lastCallInformation;

			ditch(ic);
		}

        /// <summary>
        /// Starts from the configured client info, or the current one when none is set, and always
        /// returns a copy.
        /// </summary>
        private ClientInfo createClientInfo()
        {
            var ci = (_options.ClientInfo ?? ClientInfo.CreateCurrent()).Copy();
            if (null != _ipOverride)
				ci.IP = _ipOverride;
            return ci;
		}

        /// <summary>
        /// Maps failures to the library's exception types. TargetInvocationException is unwrapped
        /// once. Web and HTTP request errors pass through. An InvalidOperationException becomes a
        /// retryable internal-error ConnectionPointException. Recognised SOAP faults map to
        /// authentication, access-denied or connection-point exceptions. Anything else is returned
        /// unchanged.
        /// </summary>
        public static Exception TranslateException(Exception ex, String action = null)
		{
			if (ex is TargetInvocationException)
				ex = ex.InnerException;

			if (ex is System.Net.WebException || ex is System.Net.Http.HttpRequestException)
				return ex;

			if (ex is InvalidOperationException)
			{
				// Only exceptions flagged by CreateFriendlyException keep their message; every
				// other InvalidOperationException gets the generic text.
				var msg = (ex.Data["UIFriendly"] as Boolean?).GetValueOrDefault() ? ex.Message : "An internal error occurred. Please try again later.";
				return new ConnectionPointException(new SoapException(msg, new FaultCode("Receiver", new FaultCode(CPFaultCode.InternalError.Code, "http://www.w3.org/2003/05/soap-envelope", new FaultCode(CPFaultSubCode.GeneralFailure.SubCode, "http://www.w3.org/2003/05/soap-envelope"))), action),
					new CPFaultDetail { SuggestedActions = CPSuggestedFaultActions.Retry });
			}

			// Only receiver or sender faults that carry a named subcode are mapped; other faults
			// fall through unchanged.
			if (ex is FaultException<CPFaultDetail> fdetail && (fdetail.Code.IsReceiverFault || fdetail.Code.IsSenderFault)
				&& fdetail.Code.SubCode != null && fdetail.Code.SubCode.Name != null)
			{
				if (fdetail.Code.SubCode.Name == CPFaultCode.Authentication.Code)
				{
					// An unknown username or password becomes InvalidCredentialException; any
					// other authentication fault becomes the broader AuthenticationException.
					if (fdetail.Code.SubCode.SubCode != null && fdetail.Code.SubCode.SubCode.Name == CPFaultSubCode.UnknownUsernameOrPassword.SubCode)
						ex = new InvalidCredentialException(fdetail.Message, new ConnectionPointException(fdetail, fdetail.Detail));
					else
						ex = new AuthenticationException(fdetail.Message, new ConnectionPointException(fdetail, fdetail.Detail));
				}
				else if (fdetail.Code.SubCode.Name == CPFaultCode.AccessDenied.Code)
					ex = new AccessDeniedException(new SoapException(fdetail.Message, fdetail.Code, fdetail.Action), fdetail.Detail);
				else if (fdetail.Code.SubCode.Name == CPFaultCode.InternalError.Code || fdetail.Code.SubCode.Name == CPFaultCode.InvalidParameter.Code)
				{
					ex = new ConnectionPointException(fdetail, fdetail.Detail);
					// A quarantine sub-subcode is remembered process-wide, so later calls fail
					// immediately with this same exception.
					if (fdetail.Code.SubCode.SubCode != null && fdetail.Code.SubCode.SubCode.Name == CPFaultSubCode.Quarantine.SubCode)
						s_quarantine = ex;
				}
			}
			return ex;
		}
		#endregion Private methods

		/// <summary>
		/// Writes proxy-related text to the shared trace source under its own event id.
		/// </summary>
		internal static void TraceProxy(string text)
		{
			s_trace.Trace(CsLibEventId.CPProxy1, text);
		}

        #region IDisposable implementation

        /// <summary>
        /// Do not make this method virtual.
        /// A derived class should not be able to override this method.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // This object will be cleaned up by the Dispose method.
            // Therefore, you should call GC.SupressFinalize to
            // take this object off the finalization queue
            // and prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the disposing path does work: it marks the instance disposed, releases the password
        /// copy, and closes every cached factory under the lock before clearing the cache.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _disposed = true;
                _password?.Dispose();
				lock (_factories)
				{
					foreach (var kv in _factories)
						ditch(kv.Value);
					_factories.Clear();
				}
            }
        }

        /// <summary>
        /// Called first by both call paths, before any quarantine or network work, so a disposed
        /// instance fails without touching the server.
        /// </summary>
        private void throwIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(this.GetType().ToString());
        }
        #endregion
    }
}
