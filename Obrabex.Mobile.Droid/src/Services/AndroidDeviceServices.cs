/*
 * The device services of the Android app: the container's device services (settings, storage,
 * crypto, credentials, cache, interaction, MSAL) and, made once, the keyboard, messaging,
 * attachment handler, notifications and address book. Mobile app management is not supported.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.DeviceServices.Droid;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Services;

namespace Obrabex.Mobile.Droid.Services
{
    public class AndroidDeviceServices : IDeviceServices
    {
        private readonly ILogger _logger;

        private readonly IStringLocalizer _localizer;

        private readonly IAppSettings _appSettings;

        private INotificationHandler _notifications;

        public AndroidDeviceServices(
            ILogger logger,
            IDeviceSettings settings,
            IDeviceStorage storage,
            IDeviceCrypto crypto,
            ICredentialStore credentials,
            IDeviceCache cache,
            IDeviceInteraction deviceInteraction,
            IMSALAuthenticationProvider msalAuthenticationProvider,
            IAppSettings appSettings,
            IStringLocalizer localizer)
        {
            _logger = logger;
            _localizer = localizer;
            _appSettings = appSettings;
            Settings = settings;
            Storage = storage;
            Crypto = crypto;
            Credentials = credentials;
            Cache = cache;
            DeviceInteraction = deviceInteraction;
            MSALAuthenticationProvider = msalAuthenticationProvider;
            Keyboard = new AndroidKeyboard();
            Messaging = new AndroidMessaging();
            AttachmentHandler = new AndroidAttachmentHandler(this);
            Contacts = new AndroidContactStore(logger);
            MAMProvider = new MAMDisabledProvider();
        }

        public IDeviceSettings Settings { get; }

        public IDeviceStorage Storage { get; }

        public IDeviceCrypto Crypto { get; }

        public IKeyboard Keyboard { get; }

        public ICredentialStore Credentials { get; }

        public IDeviceMessaging Messaging { get; }

        public IAttachmentHandler AttachmentHandler { get; }

        public IDeviceCache Cache { get; }

        public IDeviceInteraction DeviceInteraction { get; }

        public IMSALAuthenticationProvider MSALAuthenticationProvider { get; }

        /// <summary>
        /// Made on first use: its constructor registers the notification channel with the current
        /// activity.
        /// </summary>
        public INotificationHandler Notifications => _notifications ??= new AndroidNotifications(_logger, _localizer, _appSettings);

        public IContactStore Contacts { get; }

        public IMAMProvider MAMProvider { get; }
    }
}
