/*
 * Supplies the device-side doubles the Exchange tests need. TestDevice is one object serving
 * settings, credentials, cache and crypto: settings live in a dictionary, credentials in a
 * property, one SQLite mailbox cache serves every mailbox id, and an AES key is created per
 * instance. The other device services return null or a default value, and a few members throw.
 * TestLogger drops every entry, and TestAnalytics records event names only.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Storage;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Ews.Tests
{
    /// <summary>The device as the mailbox sees it: settings, the signed-in user's credentials and a cache in a folder.</summary>
    internal class TestDevice : IDeviceServices, IDeviceSettings, ICredentialStore, IDeviceCache, IDeviceCrypto
    {
        /// <summary>
        /// Starts as an Exchange mailbox in Full mode.
        /// </summary>
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>
        {
            { "SDX_MAILBOX_TYPE", "Exchange" }, { "SDX_MAILBOX_MODE", "Full" }
        };

        private readonly IMailboxCache _cache;
        private readonly Aes _aes = Aes.Create();

        public TestDevice(string folder, Credentials credentials)
        {
            UserCredentials = credentials;
            _cache = new SQLiteMailboxCache(folder, string.Empty, this, Logger);
        }

        public TestLogger Logger { get; } = new TestLogger();
        public Credentials UserCredentials { get; set; }
        /// <summary>
        /// Read by HasInternetConnectivity; tests set it to false to put the mailbox offline.
        /// </summary>
        public bool Online { get; set; } = true;

        public IDeviceSettings Settings => this;
        public IDeviceStorage Storage => null;
        public IDeviceCrypto Crypto => this;
        public IKeyboard Keyboard => null;
        public ICredentialStore Credentials => this;
        public IDeviceMessaging Messaging => null;
        public IAttachmentHandler AttachmentHandler => null;
        public IDeviceCache Cache => this;
        public IDeviceInteraction DeviceInteraction => null;
        public IMSALAuthenticationProvider MSALAuthenticationProvider => null;
        public INotificationHandler Notifications => null;
        public IContactStore Contacts => null;
        public IMAMProvider MAMProvider => null;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
        public string GetValueAsString(string key) => _settings.TryGetValue(key, out var value) ? value : null;
        /// <summary>
        /// Stored values play no part: every bool setting reads as the caller's fallback, and
        /// SetValueAsBool keeps nothing.
        /// </summary>
        public bool GetValueAsBool(string key, bool fallback = false) => fallback;
        /// <summary>
        /// Adds or overwrites the entry, including with a null value; Task.FromResult only wraps
        /// the assigned value.
        /// </summary>
        public Task SetValueAsString(string key, string value) => Task.FromResult(_settings[key] = value);
        public Task SetValueAsBool(string key, bool value) => Task.CompletedTask;
        public Task ClearSettings() => Task.CompletedTask;
        public string GetManagedConfigValue(string key) => null;
        public bool HasInternetConnectivity() => Online;
        public DeviceOS GetDeviceOS() => default;
        public string GetDeviceId() => "test";
        public string GetClientVersion() => "1.0";
        public string GetCountryCode() => "GB";
        public bool IsSplitView() => false;

        /// <summary>
        /// The credential type is ignored: every type reads and writes the one UserCredentials
        /// property.
        /// </summary>
        public Task<Credentials> GetCredentials(CredentialType type = CredentialType.Exchange) => Task.FromResult(UserCredentials);
        public void SetCredentials(CredentialType type, Credentials credentials) => UserCredentials = credentials;
        public void DeleteCredentials(CredentialType type) => UserCredentials = null;
        public Task Commit(CredentialType type) => Task.CompletedTask;
        public Task<GetProtectedBioResult> GetBioProtectedCredentials() => throw new NotSupportedException();
        public Task<BioAuthStatus> SaveBioProtectedCredentials(Credentials credentials) => throw new NotSupportedException();
        public bool PerformsImplicitBioScanOnSave => false;

        /// <summary>
        /// Every mailbox id gets the single cache built in the constructor.
        /// </summary>
        public IMailboxCache GetMailboxCache(string mailboxId) => _cache;
        public long GetKeyCacheSize() => 0;
        public long GetMailboxCacheSize() => 0;
        public void DeleteCache(bool deleteOutbox) => throw new NotSupportedException();
        public Task SetUserThumbnail(string Id, byte[] data) => Task.CompletedTask;
        public Task<byte[]> GetUserThumbnail(string Id) => Task.FromResult<byte[]>(null);

        /// <summary>
        /// Encrypt and Decrypt use this instance's key with the same IV, so Decrypt reverses
        /// Encrypt. After Reset replaces the key, earlier output can no longer be read back with
        /// it.
        /// </summary>
        public byte[] Encrypt(byte[] data) => _aes.EncryptCbc(data, new byte[16]);
        public byte[] Decrypt(byte[] data) => _aes.DecryptCbc(data, new byte[16]);
        public void Reset() => _aes.GenerateKey();
    }

    internal class TestLogger : ILogger
    {
        public void Log(LogEventLevel level, EventCode code, string message, Exception error = null, bool sendReport = false, params object[] arguments)
        {
        }
    }

    internal class TestAnalytics : IAnalyticsService
    {
        /// <summary>
        /// Only event names are kept. Property names and values are dropped, and the dictionary
        /// overload forwards to the same method.
        /// </summary>
        public List<string> Events { get; } = new List<string>();

        public Task RaiseEvent(string eventName, string propertyName, string propertyValue)
        {
            Events.Add(eventName);
            return Task.CompletedTask;
        }

        public Task RaiseEvent(string eventName, IDictionary<string, string> additionalProperties = null) => RaiseEvent(eventName, null, null);
    }
}
