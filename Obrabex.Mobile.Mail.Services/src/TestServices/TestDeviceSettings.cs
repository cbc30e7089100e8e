/*
 * In-memory device settings for tests. Strings and booleans live in two dictionaries, and the
 * strings are seeded with a test server and account. The device reports the Forms runtime-testing
 * OS, constant connectivity, a fixed country code and fixed folder paths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestDeviceSettings : IDeviceSettings
    {
        /// <summary>
        /// Seeded defaults. ClearSettings removes them too, after which every string key reads as
        /// null until it is set again.
        /// </summary>
        private Dictionary<string, string> _defaultStrings = new Dictionary<string, string>
        {
            {"SDX_EXCHANGE_SERVER", "https://exchange.com"},
            {"SDX_OBRABEX_ID", "mobile@testlab.example"},
            {"SDX_PROV_USERNAME", "mobile@testlab.example"},
            {"SDX_PROV_SERVER", "mail.testlab.example"},
            {"SDX_APPLICATION_MODE", ""}
        };

        private Dictionary<string, bool> _defaultBools = new Dictionary<string, bool>();

        public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

        /// <summary>
        /// Unknown keys return null rather than throwing.
        /// </summary>
        public string GetValueAsString(string key)
        {
            if(_defaultStrings.ContainsKey(key))
                return _defaultStrings[key];

            return null;
        }

        /// <summary>
        /// Falls back only when the key was never set; no booleans are seeded.
        /// </summary>
        public bool GetValueAsBool(string key, bool fallback)
        {
            return _defaultBools.ContainsKey(key) ? _defaultBools[key] : fallback;
        }

        /// <summary>
        /// Adds or overwrites the key, so it also works after ClearSettings.
        /// </summary>
        public Task SetValueAsString(string key, string value)
        {
            if (_defaultStrings.ContainsKey(key))
                _defaultStrings[key] = value;
            else
                _defaultStrings.Add(key, value);

            return Task.CompletedTask;
        }

        public Task SetValueAsBool(string key, bool value)
        {
            if (_defaultBools.ContainsKey(key))
                _defaultBools[key] = value;
            else
                _defaultBools.Add(key, value);

            return Task.CompletedTask;
        }

        public bool HasInternetConnectivity() => true;

        /// <summary>
        /// SubscriptionService.GetDistributor maps this OS to the test distributor label.
        /// </summary>
        public DeviceOS GetDeviceOS() => DeviceOS.Xamarin_Forms_Runtime_Testing;
        /// <summary>
        /// Returns a new Guid on every call, so the id differs between calls.
        /// </summary>
        public string GetDeviceId() => Guid.NewGuid().ToString();
        public bool IsSplitView() => false;

        public string GetClientVersion() => Assembly.GetExecutingAssembly().GetName().Version.ToString();

        public string GetCountryCode() => "GB";

        public Task ClearSettings()
        {
            _defaultBools.Clear();
            _defaultStrings.Clear();

            return Task.CompletedTask;
        }

        public string GetFolderPath(LocalFolderName folderName)
        {
            return $"C:/testing/Obrabex.MobileMail/{folderName.ToString()}";
        }

        /// <summary>
        /// Managed configuration reads from the same string dictionary, so values set through
        /// SetValueAsString also appear here.
        /// </summary>
        public string GetManagedConfigValue(string key)
        {
            if (!_defaultStrings.ContainsKey(key))
                return null;

            return _defaultStrings[key];
        }
    }
}
