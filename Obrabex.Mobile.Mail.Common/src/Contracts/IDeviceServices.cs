/*
 * Gathers the device-specific services the mail code depends on behind one object, so a holder of
 * IDeviceServices can reach storage, security, credentials, messaging, caching, authentication,
 * notifications, contacts and the MAM provider from one place. All thirteen members are get-only
 * properties.
 */
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDeviceServices
    {
        IDeviceSettings Settings { get; }
        IDeviceStorage Storage { get; }
        IDeviceCrypto Crypto { get; }
        IKeyboard Keyboard { get; }
        ICredentialStore Credentials { get; }
        IDeviceMessaging Messaging { get; }
        IAttachmentHandler AttachmentHandler { get; }
        IDeviceCache Cache { get; }
        IDeviceInteraction DeviceInteraction { get; }
        IMSALAuthenticationProvider MSALAuthenticationProvider { get; }
        INotificationHandler Notifications { get; }
        IContactStore Contacts { get; }
        IMAMProvider MAMProvider { get; }
    }
}
