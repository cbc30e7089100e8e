/*
 * Test implementation of the device services that wires the real Android services to fixed test
 * credentials, test settings and test accounts. Most properties build a new object on every read,
 * so callers that need the same instance twice must keep the first one. Only Crypto and
 * MAMProvider return one shared object.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.DeviceServices.Droid;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Services;
using Obrabex.Mobile.Mail.Services.TestServices;
using Xamarin.Essentials.Implementation;

namespace Obrabex.Mobile.Droid.Services.TestServices
{
    public class TestDeviceServices : IDeviceServices
    {
        private readonly ILogger _logger;

        private readonly IDeviceCrypto _deviceCrypto;

        private readonly IAppSettings _appSettings;

        private readonly IStringLocalizer _localizer;

        private readonly IBioAuthentication _fingerprint;

        public TestDeviceServices(ILogger logger, IDeviceCrypto deviceCrypto, IAppSettings appSettings, IStringLocalizer localizer, IBioAuthentication fingerprint)
        {
            _logger = logger;
            _deviceCrypto = deviceCrypto;
            _appSettings = appSettings;
            _localizer = localizer;
            _fingerprint = fingerprint;
            // Mobile app management is always off in this test setup.
            MAMProvider = new MAMDisabledProvider();
        }

        public IDeviceSettings Settings => new TestDeviceSettings();

        public IDeviceStorage Storage => new AndroidDeviceStorage(_logger);

        public IDeviceCrypto Crypto => _deviceCrypto;

        public IKeyboard Keyboard => new AndroidKeyboard();

        /// <summary>
        /// Two fixed test logins for the same user on two different hosts, rebuilt on each read.
        /// </summary>
        public ICredentialStore Credentials => new TestCredentialStore(
            new Obrabex.Mobile.Common.Models.Credentials("tester@example.com", "YOUR_PASSWORD", "mail.testlab.example"),
            new Obrabex.Mobile.Common.Models.Credentials("tester@example.com", "YOUR_PASSWORD", "des.testlab.example"));

        public IDeviceMessaging Messaging => new AndroidMessaging();

        public IAttachmentHandler AttachmentHandler => new AndroidAttachmentHandler(this);

        /// <summary>
        /// Reads Storage, so each cache gets its own new storage object.
        /// </summary>
        public IDeviceCache Cache => new AndroidDeviceCache(_logger, _deviceCrypto, Storage);

        public IDeviceInteraction DeviceInteraction => new AndroidDeviceInteraction(Storage, _fingerprint, new TestAccountServices(), new DeviceInfoImplementation());

        public IMSALAuthenticationProvider MSALAuthenticationProvider => new AndroidMSALAuthenticationProvider();

        /// <summary>
        /// Each read builds a new AndroidNotifications, whose constructor registers the channel
        /// again on Android 8 and later.
        /// </summary>
        public INotificationHandler Notifications => new AndroidNotifications(_logger, _localizer, _appSettings);

        public IContactStore Contacts => new AndroidContactStore(_logger);

        public IMAMProvider MAMProvider { get; }
    }
}
