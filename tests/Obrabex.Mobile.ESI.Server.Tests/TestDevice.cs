/*
 * Implements the device interfaces the ESI services take, using in-memory dictionaries and a temp
 * folder per instance. Each App therefore has its own settings, credentials, files and package
 * keys. The settings report an Android device with internet access and answer only the
 * SDX_ESI_SERVER managed key, with the server URL. Log calls do nothing, and both biometric
 * credential calls throw NotSupportedException.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Xamarin.Essentials;

namespace Obrabex.Mobile.ESI.Tests
{
    /// <summary>Device settings in memory; managed configuration presets the ESI server (SDX_ESI_SERVER).</summary>
    internal class TestDeviceSettings : IDeviceSettings
    {
        /// <summary>
        /// A key that was never set reads as null.
        /// </summary>
        readonly ConcurrentDictionary<string, string> _values = new ConcurrentDictionary<string, string>();
        readonly string _server;

        public TestDeviceSettings(string server) => _server = server;

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;
        public string GetValueAsString(string key) => _values.TryGetValue(key, out var v) ? v : null;
        /// <summary>
        /// A missing or unparsable value gives the fallback. SetValueAsBool stores bool.ToString(),
        /// e.g. "True", which parses back to true.
        /// </summary>
        public bool GetValueAsBool(string key, bool fallback = false) => bool.TryParse(GetValueAsString(key), out var b) ? b : fallback;
        public Task SetValueAsString(string key, string value) { _values[key] = value; return Task.CompletedTask; }
        public Task SetValueAsBool(string key, bool value) => SetValueAsString(key, value.ToString());
        public Task ClearSettings() { _values.Clear(); return Task.CompletedTask; }
        /// <summary>
        /// Only this key has a managed value, and it is the URL given to the constructor.
        /// </summary>
        public string GetManagedConfigValue(string key) => key == "SDX_ESI_SERVER" ? _server : null;
        public bool HasInternetConnectivity() => true;
        public DeviceOS GetDeviceOS() => DeviceOS.Android;
        /// <summary>
        /// The id is built from this object's hash code, so it belongs to this settings instance.
        /// </summary>
        public string GetDeviceId() => "device-" + GetHashCode();
        public string GetClientVersion() => "6.0.0";
        public string GetCountryCode() => "GB";
        public bool IsSplitView() => false;
    }

    /// <summary>Credentials in memory, one set a type.</summary>
    internal class TestCredentialStore : ICredentialStore
    {
        /// <summary>
        /// Holds one Credentials per type; setting a type again replaces the earlier set.
        /// </summary>
        readonly ConcurrentDictionary<CredentialType, Credentials> _credentials = new ConcurrentDictionary<CredentialType, Credentials>();

        /// <summary>
        /// Reading a type never set gives null.
        /// </summary>
        public Task<Credentials> GetCredentials(CredentialType type = CredentialType.Exchange) => Task.FromResult(_credentials.TryGetValue(type, out var c) ? c : null);
        public void SetCredentials(CredentialType type, Credentials credentials) => _credentials[type] = credentials;
        public void DeleteCredentials(CredentialType type) => _credentials.TryRemove(type, out _);
        /// <summary>
        /// Commit does nothing, since SetCredentials already holds the value in memory.
        /// </summary>
        public Task Commit(CredentialType type) => Task.CompletedTask;
        public Task<GetProtectedBioResult> GetBioProtectedCredentials() => throw new NotSupportedException();
        public Task<BioAuthStatus> SaveBioProtectedCredentials(Credentials credentials) => throw new NotSupportedException();
        public bool PerformsImplicitBioScanOnSave => false;
    }

    /// <summary>Device storage in a folder of its own: one file a key, under a folder a storage type.</summary>
    internal class TestStorage : IDeviceStorage
    {
        /// <summary>
        /// A new GUID folder under the temp path for each instance keeps the files of different
        /// apps and tests apart.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "esi-tests-device", Guid.NewGuid().ToString("N"));

        /// <summary>
        /// A key maps to root/type/name, e.g. (Temp, "package") gives root/Temp/package.
        /// </summary>
        string path(StorageKey key) => Path.Combine(_root, key.Type.ToString(), key.Name);

        public Stream Open(StorageKey key, StorageOpenFlags flags)
        {
            // Read opens an existing file and throws if it is missing.
            if (flags == StorageOpenFlags.Read)
                return new FileStream(path(key), FileMode.Open, FileAccess.Read);
            // Any other flag creates the folder and then creates or truncates the file for reading
            // and writing.
            Directory.CreateDirectory(Path.GetDirectoryName(path(key)));
            return new FileStream(path(key), FileMode.Create, FileAccess.ReadWrite);
        }

        public StorageInfo GetInfo(StorageKey key)
        {
            var file = new FileInfo(path(key));
            // A missing file reports Exists false and Length 0.
            return new StorageInfo { Exists = file.Exists, Length = file.Exists ? file.Length : 0, AbsolutePath = file.FullName };
        }

        public void Delete(StorageKey key)
        {
            if (File.Exists(path(key)))
                File.Delete(path(key));
        }

        /// <summary>
        /// A null key gives the root folder itself.
        /// </summary>
        public string GetStorageLocation(StorageKey key) => key == null ? _root : Path.GetDirectoryName(path(key));
        public void ClearStorage() => Directory.Delete(_root, true);
        public void DeleteAllCookies()
        {
        }
        public string GetAppStoreReceipt() => null;
    }

    internal class TestLogger : ILogger
    {
        public void Log(LogEventLevel level, EventCode code, string message, Exception error = null, bool sendReport = false, params object[] arguments)
        {
        }
    }

    internal class TestKeyStorage : IKeyStorageProvider, IKeyStorage
    {
        /// <summary>
        /// Keys are held by PackageId, and adding the same id again replaces the cached key.
        /// </summary>
        readonly ConcurrentDictionary<string, CachedPackageKey> _keys = new ConcurrentDictionary<string, CachedPackageKey>();

        /// <summary>
        /// The one object serves as both provider and storage, so every GetKeyStorage call returns
        /// the same cache.
        /// </summary>
        public IKeyStorage GetKeyStorage() => this;
        public Task<CachedPackageKey> GetPackageKey(string packageId) => Task.FromResult(_keys.TryGetValue(packageId, out var k) ? k : null);
        public void AddPackageKey(CachedPackageKey keyInfo) => _keys[keyInfo.PackageId] = keyInfo;
        public void DeletePackageKey(string packageId) => _keys.TryRemove(packageId, out _);
    }
}
