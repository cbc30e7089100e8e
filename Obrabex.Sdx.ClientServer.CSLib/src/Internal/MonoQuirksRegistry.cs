/*
 * Maps each supported asynchronous service contract to a constructor for a Mono-specific client,
 * and gives callers a typed factory for the contract they ask for. A caller gets the factory from
 * GetQuirksFactory and then calls it with a binding, an endpoint address and a channel factory.
 * The registered lambda casts the channel factory to the generic type for that contract and builds
 * the client. Each client overrides Create to return a nested channel object that implements both
 * the asynchronous and the synchronous form of the contract. Every channel method forwards its
 * operation name and arguments to InvokeSync, InvokeBegin or InvokeEnd of SyncChannelBase. The
 * registry is filled once by the static initializer and is only read after that.
 */
using System; using System.Collections.Generic; using System.Threading; using Obrabex.Sdx.ClientServer.CSLib.cp.v1; using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies; using System.ServiceModel; using System.ServiceModel.Channels; using System.Xml.Linq;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    // This class is a registry of custom proxy factories that must be used on Mono instead of the standard WCF proxies provided by .NET.
    // Those classes define custom interfaces and ensure that the request is transmitted using Sync I/O.
    internal static class MonoQuirksRegistry
    {
        /// <summary>
        /// Keyed by the asynchronous contract type. Each value takes the binding, the endpoint
        /// address and an untyped ChannelFactory, in that order. Only these six contracts are
        /// registered, so any other interface makes GetQuirksFactory throw. Each lambda casts the
        /// factory to the ChannelFactory of its own key, so a factory built for another contract
        /// throws InvalidCastException when the lambda runs, not at lookup.
        /// </summary>
        static readonly Dictionary<Type, Func<Binding, EndpointAddress, ChannelFactory, object>> s_registry = new Dictionary<Type, Func<Binding, EndpointAddress, ChannelFactory, object>>
        {
            { typeof(IPingAsync), (b, e, c) => new MonoPingClient(b, e, (ChannelFactory<IPingAsync>)c) },
            { typeof(IMediaAccessAsync), (b, e, c) => new MonoMediaAccessClient(b, e, (ChannelFactory<IMediaAccessAsync>)c) },
            { typeof(IMediaAsync), (b, e, c) => new MonoMediaClient(b, e, (ChannelFactory<IMediaAsync>)c) },
            { typeof(IAccountAsync), (b, e, c) => new MonoAccountClient(b, e, (ChannelFactory<IAccountAsync>)c) },
            { typeof(ITokenExchangeAsync), (b, e, c) => new MonoTokenExchangeClient(b, e, (ChannelFactory<ITokenExchangeAsync>)c) },
            { typeof(IAccountRegistrationAsync), (b, e, c) => new MonoAccountRegistrationClient(b, e, (ChannelFactory<IAccountRegistrationAsync>)c) },
        };

        /// <summary>
        /// Looks up the constructor once, when this method is called, and wraps it so callers get a
        /// result typed as MonoClientBaseQuirk&lt;I&gt; instead of object. For example,
        /// GetQuirksFactory&lt;IPingAsync&gt;() returns a delegate that yields a MonoPingClient,
        /// while GetQuirksFactory&lt;IDisposable&gt;() throws straight away, before any client is
        /// built.
        /// </summary>
        public static Func<Binding, EndpointAddress, ChannelFactory, MonoClientBaseQuirk<I>> GetQuirksFactory<I>() where I: class {
            
            // typeof(I) must equal a key exactly, so a derived or related interface is not found.
            if (!s_registry.TryGetValue(typeof(I), out var factory))
                throw new NotImplementedException($"Quirks for {typeof(I).FullName} are not registered");

            // The three arguments are forwarded in the order received, so the lambda's parameter
            // names don't change which value lands where. The cast holds for every registered key
            // because each constructor builds a class deriving from MonoClientBaseQuirk of that
            // same key.
            return (b, c, e) => (MonoClientBaseQuirk<I>)factory(b, c, e);
        }

        /// <summary>
        /// Client for the ping contract. Only Create is overridden, and everything else comes from
        /// MonoClientBaseQuirk.
        /// </summary>
        private class MonoPingClient : MonoClientBaseQuirk<IPingAsync>
        {
            public MonoPingClient(Binding binding, EndpointAddress remoteAddress, ChannelFactory<IPingAsync> msg) : base(binding, remoteAddress, msg) { }

            /// <summary>
            /// Hands this client to a new channel, which takes it as its ClientBase. Each call to
            /// Create builds a fresh channel.
            /// </summary>
            public override IPingAsync Create()
            {
                return new PingChannel(this);
            }

            /// <summary>
            /// Implements both the asynchronous and the synchronous ping contracts, so one object
            /// serves either view.
            /// </summary>
            private class PingChannel : SyncChannelBase<IPingAsync>, IPingAsync, IPing
            {
                public PingChannel(System.ServiceModel.ClientBase<IPingAsync> client) : base(client) { }

                /// <summary>
                /// The operation name is passed as a string literal, so renaming an interface
                /// method does not update it. The string and the method name must be kept in step
                /// by hand.
                /// </summary>
                public IAsyncResult BeginPing(AsyncCallback callback, object asyncState)
                    => InvokeBegin("BeginPing", callback, asyncState);

                /// <summary>
                /// EndPing takes the IAsyncResult returned by BeginPing, and the expected result
                /// type is given as the type argument.
                /// </summary>
                public string EndPing(IAsyncResult result)
                    => base.InvokeEnd<string>("EndPing", result);

                public string Ping()
                    => base.InvokeSync<string>("Ping");
            }
        }

        /// <summary>
        /// Same shape as the ping client: it only overrides Create to return its own channel.
        /// </summary>
        private class MonoAccountClient : MonoClientBaseQuirk<IAccountAsync>
        {
            public MonoAccountClient(Binding binding, EndpointAddress remoteAddress, ChannelFactory<IAccountAsync> msg) : base(binding, remoteAddress, msg) { }

            public override IAccountAsync Create()
            {
                return new AccountChannel(this);
            }

            /// <summary>
            /// Only Synchronize has a Begin/End pair. Every other account operation is forwarded
            /// through InvokeSync alone.
            /// </summary>
            private class AccountChannel : SyncChannelBase<IAccountAsync>, IAccountAsync, IAccount
            {
                public AccountChannel(System.ServiceModel.ClientBase<IAccountAsync> client) : base(client) { }

                public SynchronisationUpdate Synchronize(SynchronisationVersion previousVersion, string[] activePolicyIds)
                    => base.InvokeSync<SynchronisationUpdate>("Synchronize", previousVersion, activePolicyIds);

                public SynchronisationUpdate EndSynchronize(IAsyncResult result)
                    => base.InvokeEnd<SynchronisationUpdate>("EndSynchronize", result);

                /// <summary>
                /// Begin methods pass callback and asyncState before the contract arguments,
                /// whereas the interface signature has them last.
                /// </summary>
                public IAsyncResult BeginSynchronize(SynchronisationVersion previousVersion, string[] activePolicyIds, AsyncCallback callback, object asyncState)
                    => InvokeBegin("BeginSynchronize", callback, asyncState, previousVersion, activePolicyIds);

                /// <summary>
                /// Operations with no return value use the non-generic InvokeSync, so no result
                /// type is named.
                /// </summary>
                public void ChangePassword(string oldPassword, string newPassword, SecurityQuestion[] SecurityQuestions)
                    => InvokeSync("ChangePassword", oldPassword, newPassword, SecurityQuestions);

                public SecurityQuestion[] GetSecurityQuestions()
                    => base.InvokeSync<SecurityQuestion[]>("GetSecurityQuestions");

                public AccountUpdateResult UpdateAccountInfo(UserRegistrationInfo userAccountInfo, UpdateAccountFlags fieldsToUpdate)
                    => base.InvokeSync<AccountUpdateResult>("UpdateAccountInfo", userAccountInfo, fieldsToUpdate);

                public void JoinOrganization(string invitation)
                    => InvokeSync("JoinOrganization", invitation);

                public UserAccessSettings GetUserAccessSettings()
                    => base.InvokeSync<UserAccessSettings>("GetUserAccessSettings");

                public void SetUserAccessSettings(UserAccessSettings settings)
                    => InvokeSync("SetUserAccessSettings", settings);

                public UserAccountInfo[] CanBeProxyOf()
                    => base.InvokeSync<UserAccountInfo[]>("CanBeProxyOf");

                public string SaveUserSettings(byte[] savedSettings)
                    => base.InvokeSync<string>("SaveUserSettings", savedSettings);

                public MediaReplyInfo GetWebReplyInfo()
                    => base.InvokeSync<MediaReplyInfo>("GetWebReplyInfo");

                /// <summary>
                /// An omitted via is forwarded as null rather than dropped, so the argument list
                /// always keeps its full length.
                /// </summary>
                public ServiceInfo GetService(ServiceType type, ServiceParameters parameters, string via = null)
                    => base.InvokeSync<ServiceInfo>("GetService", type, parameters, via);

                public string GetToken(TokenRequest request, string via = null)
                    => base.InvokeSync<string>("GetToken", request, via);

                public TokenInfo VerifyToken(string token)
                    => base.InvokeSync<TokenInfo>("VerifyToken", token);

                public byte[] GetTicket(string nonce, string serviceName, string returnUrl, string via = null)
                    => base.InvokeSync<byte[]>("GetTicket", nonce, serviceName, returnUrl, via);

                public UserBriefDetails GetUserDetails()
                    => base.InvokeSync<UserBriefDetails>("GetUserDetails");

                public string GetLoginUri(string upn, string returnUrl, byte[] tekey)
                    => base.InvokeSync<string>("GetLoginUri", upn, returnUrl, tekey);

                public void Logout(string[] deviceIds)
                    => InvokeSync("Logout", deviceIds);

                public DeviceInfo[] ListDevices()
                    => base.InvokeSync<DeviceInfo[]>("ListDevices");

                /// <summary>
                /// DateTime? is the type argument so the result type matches the contract's
                /// nullable return.
                /// </summary>
                public DateTime? RequestDeletion(AccountDeletionRequest deletionRequest)
                    => base.InvokeSync<DateTime?>("RequestDeletion", deletionRequest);
            }
        }

        private class MonoMediaAccessClient : MonoClientBaseQuirk<IMediaAccessAsync>
        {
            public MonoMediaAccessClient(Binding binding, EndpointAddress remoteAddress, ChannelFactory<IMediaAccessAsync> msg) : base(binding, remoteAddress, msg) { }

            public override IMediaAccessAsync Create()
            {
                return new MediaAccessChannel(this);
            }

            /// <summary>
            /// AccessMedia is the only operation here with a Begin/End pair. The rest, including
            /// AccessMediaEx, are synchronous only.
            /// </summary>
            private class MediaAccessChannel : SyncChannelBase<IMediaAccessAsync>, IMediaAccessAsync, IMediaAccess
            {
                public MediaAccessChannel(System.ServiceModel.ClientBase<IMediaAccessAsync> client) : base(client) { }

                public MediaAccessInfo AccessMedia(MediaId mediaId)
                    => base.InvokeSync<MediaAccessInfo>("AccessMedia", mediaId);

                public IAsyncResult BeginAccessMedia(MediaId mediaId, AsyncCallback callback, object asyncState)
                    => InvokeBegin("BeginAccessMedia", callback, asyncState, mediaId);

                public MediaAccessInfo EndAccessMedia(IAsyncResult result)
                    => base.InvokeEnd<MediaAccessInfo>("EndAccessMedia", result);

                public MediaAccessInfo AccessMediaEx(MediaAccessRequest par)
                    => base.InvokeSync<MediaAccessInfo>("AccessMediaEx", par);

                public Guid SendAccessRequest(MediaId mediaId, string message, bool notifyOnProcessing)
                    => base.InvokeSync<Guid>("SendAccessRequest", mediaId, message, notifyOnProcessing);

                public PolicyNote[] GetPolicyNotes(MediaId mediaId, string[] noteIds)
                    => base.InvokeSync<PolicyNote[]>("GetPolicyNotes", mediaId, noteIds);

                public DownloadLocationInfo GetDownloadLocation(MediaAccessRequest par)
                    => base.InvokeSync<DownloadLocationInfo>("GetDownloadLocation", par);

                public bool IsKnownMedia(IsKnownMediaRequest par)
                    => base.InvokeSync<bool>("IsKnownMedia", par);

                public void SendWebReaderLink(MediaId mid, UserRegistrationInfo regInfo)
                    => InvokeSync("SendWebReaderLink", mid, regInfo);

                public Guid SendAccessRequestEx(NewAccessRequest newAccessRequest)
                    => base.InvokeSync<Guid>("SendAccessRequestEx", newAccessRequest);
            }
        }

        private class MonoMediaClient : MonoClientBaseQuirk<IMediaAsync>
        {
            public MonoMediaClient(Binding binding, EndpointAddress remoteAddress, ChannelFactory<IMediaAsync> msg) : base(binding, remoteAddress, msg) { }

            public override IMediaAsync Create()
            {
                return new MediaChannel(this);
            }

            /// <summary>
            /// The media channel has no Begin/End methods, so every operation goes through
            /// InvokeSync with its arguments in the contract's parameter order.
            /// </summary>
            private class MediaChannel : SyncChannelBase<IMediaAsync>, IMediaAsync, IMedia
            {
                public MediaChannel(System.ServiceModel.ClientBase<IMediaAsync> client) : base(client) { }
                public MediaInfo Register(DEMType type, MediaFlags flags, MediaId mid, MediaProperties mediaProperties, byte[] key, MediaContents contents)
                    => base.InvokeSync<MediaInfo>("Register", type, flags, mid, mediaProperties, key, contents);

                public MediaInfo RegisterKeyId(DEMType type, MediaFlags flags, MediaId mid, MediaProperties mediaProperties, string keyId, MediaContents contents)
                     => base.InvokeSync<MediaInfo>("RegisterKeyId", type, flags, mid, mediaProperties, keyId, contents);

                public MediaInfo Update(MediaId mid, MediaProperties mediaProperties, Guid[] authRequestsToDelete)
                    => base.InvokeSync<MediaInfo>("Update", mid, mediaProperties, authRequestsToDelete);

                public MediaInfo SetStatus(MediaId mid, MediaStatus status)
                    => base.InvokeSync<MediaInfo>("SetStatus", mid, status);

                public MediaSearchResult Search(byte[] filter, MediaInfoComponents contentTypes, MediaSearchFlags flags)
                    => base.InvokeSync<MediaSearchResult>("Search", filter, contentTypes, flags);

                public MediaSearchHistoryResult SearchMediaHistory(MediaId mid, byte[] filter, MediaSearchFlags flags)
                    => base.InvokeSync<MediaSearchHistoryResult>("SearchMediaHistory", mid, filter, flags);

                public void Delete(MediaId mid)
                    => InvokeSync("Delete", mid);

                /// <summary>
                /// XElement is the type argument, so this operation's reply reaches the caller as
                /// an XML element rather than a data contract type.
                /// </summary>
                public XElement ConfirmUploadLocation(DEMType type, MediaId mid, string contentType, MediaProperties mediaProperties, MediaContents contents)
                    => base.InvokeSync<XElement>("ConfirmUploadLocation", type, mid, contentType, mediaProperties, contents);

                public WebRequestInfo MultiPartGetUpload(string multipartUri, string contentType, int partNo, UploadPart partInfo)
                    => base.InvokeSync<WebRequestInfo>("MultiPartGetUpload", multipartUri, contentType, partNo, partInfo);

                public WebRequestInfo MultiPartComplete(string multipartUri, UploadPart[] parts)
                    => base.InvokeSync<WebRequestInfo>("MultiPartComplete", multipartUri, parts);

                public void MultiPartAbort(string multipartUri)
                    => InvokeSync("MultiPartAbort", multipartUri);

                public MediaEncryptedKeys GetEncryptionKeys()
                    => base.InvokeSync<MediaEncryptedKeys>("GetEncryptionKeys");
            }
        }

        private class MonoAccountRegistrationClient : MonoClientBaseQuirk<IAccountRegistrationAsync>
        {
            public MonoAccountRegistrationClient(Binding binding, EndpointAddress remoteAddress, ChannelFactory<IAccountRegistrationAsync> msg) : base(binding, remoteAddress, msg) { }

            public override IAccountRegistrationAsync Create()
            {
                return new AccountRegistrationChannel(this);
            }

            /// <summary>
            /// The registration channel is synchronous only and adds no Begin/End pairs of its own.
            /// </summary>
            private class AccountRegistrationChannel : SyncChannelBase<IAccountRegistrationAsync>, IAccountRegistrationAsync, IAccountRegistration
            {
                public AccountRegistrationChannel(System.ServiceModel.ClientBase<IAccountRegistrationAsync> client) : base(client) { }

                public SiteInformation GetSiteInformation()
                    => base.InvokeSync<SiteInformation>("GetSiteInformation");

                /// <summary>
                /// The nullable organization id is forwarded as is, so a null value reaches
                /// InvokeSync as a null argument.
                /// </summary>
                public PasswordPolicyInfo GetPasswordPolicy(Guid? organizationId)
                    => base.InvokeSync<PasswordPolicyInfo>("GetPasswordPolicy", organizationId);

                public InvitationDetails GetInvitationDetails(string invitation)
                    => base.InvokeSync<InvitationDetails>("GetInvitationDetails", invitation);

                public AdditionalInformationRequired GetAdditionalInfoRequirements(string upn, string countryCode)
                   => base.InvokeSync<AdditionalInformationRequired>("GetAdditionalInfoRequirements", upn, countryCode);

                public AccountUpdateResult CreateAccount(UserRegistrationInfo userAccountInfo, SecurityQuestion[] securityQuestions, string password, string invitation, CaptchaInput captchaInput, bool termsAccepted)
                   => base.InvokeSync<AccountUpdateResult>("CreateAccount", userAccountInfo, securityQuestions, password, invitation, captchaInput, termsAccepted);

                public CaptchaInfo GenerateCaptcha(string upn, int width, int height, bool bmpFormat)
                   => base.InvokeSync<CaptchaInfo>("GenerateCaptcha", upn, width, height, bmpFormat);

                public byte[] GetCaptchaImage(string cookie, CaptchaImageFormat format)
                   => base.InvokeSync<byte[]>("GetCaptchaImage", cookie, format);

                public AccountUpdateResult ResetPassword(string upn, CaptchaInput captchaInfo)
                   => base.InvokeSync<AccountUpdateResult>("ResetPassword", upn, captchaInfo);

                public void Activate(string activationCode, ActivationParameters optParams)
                    => base.InvokeSync("Activate", activationCode, optParams);

                public ActivationInfo GetActivationInfo(string activationCode)
                    => base.InvokeSync<ActivationInfo>("GetActivationInfo", activationCode);

                public SecurityQuestionsVerificationResult VerifySecurityQuestions(string activationCode, SecurityQuestion[] securityQuestions)
                    => base.InvokeSync<SecurityQuestionsVerificationResult>("VerifySecurityQuestions", activationCode, securityQuestions);

                public string ExecuteOption(string activationCode, string resolutionCode)
                    => base.InvokeSync<string>("ExecuteOption", activationCode, resolutionCode);
            }
        }

        private class MonoTokenExchangeClient : MonoClientBaseQuirk<ITokenExchangeAsync>
        {
            public MonoTokenExchangeClient(Binding binding, EndpointAddress remoteAddress, ChannelFactory<ITokenExchangeAsync> msg) : base(binding, remoteAddress, msg) { }

            public override ITokenExchangeAsync Create()
            {
                return new TokenExchangeChannel(this);
            }

            /// <summary>
            /// Token exchange channel with a single synchronous operation. Its GetToken takes no
            /// via argument, unlike the account channel's GetToken.
            /// </summary>
            private class TokenExchangeChannel : SyncChannelBase<ITokenExchangeAsync>, ITokenExchangeAsync, ITokenExchange
            {
                public TokenExchangeChannel(System.ServiceModel.ClientBase<ITokenExchangeAsync> client) : base(client) { }

                public string GetToken(TokenRequest request)
                    => base.InvokeSync<string>("GetToken", request);
            }
        }
    }
}
