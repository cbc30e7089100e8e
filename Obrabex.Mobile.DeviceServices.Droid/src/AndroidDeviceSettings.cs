/*
 * Implements device settings for Android. Key/value settings live in the Xamarin.Forms
 * Application.Current.Properties dictionary, are persisted with SavePropertiesAsync and are
 * announced through a Prism SettingUpdatedEvent. The remaining members report platform facts such
 * as connectivity, idiom, device id, app version and region. Reads go through GetValueAsString,
 * which GetValueAsBool builds on.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using Android.OS;
using Android.Provider;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Messaging;
using Prism.Events;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace Obrabex.Mobile.DeviceServices.Droid
{
	public class AndroidDeviceSettings : IDeviceSettings
	{
		private readonly IEventAggregator _eventAggregator;
		private readonly ILogger _logger;

		public event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

		public AndroidDeviceSettings(
			IEventAggregator eventAggregator,
			ILogger logger)
		{
			// Forwards the platform connectivity event, replacing the sender with this instance so
			// subscribers see the IDeviceSettings object.
			Connectivity.ConnectivityChanged += (s, a) =>
			{
				ConnectivityChanged?.Invoke(this, a);
			};

			_eventAggregator = eventAggregator;
			_logger = logger;
		}

		public async Task SetValueAsString(string key, string value)
		{
			Application.Current.Properties[key] = value;
			await Application.Current.SavePropertiesAsync();

			// Published only after the save completes, so a subscriber that reads the key gets the
			// persisted value.
			_eventAggregator.GetEvent<SettingUpdatedEvent>().Publish(key);
		}

		public async Task SetValueAsBool(string key, bool value)
		{
			Application.Current.Properties[key] = value;
			await Application.Current.SavePropertiesAsync();

			_eventAggregator.GetEvent<SettingUpdatedEvent>().Publish(key);
		}

		public bool GetValueAsBool(string key, bool fallback = false)
		{
			bool result;
			// A stored bool comes back as its ToString text, e.g. true becomes "True", which
			// TryParse reads back as true; a missing key (null) or text such as "yes" falls
			// through to fallback.
			if (bool.TryParse(GetValueAsString(key), out result))
			{
				return result;
			}

			return fallback;
		}

		public string GetValueAsString(string key)
		{
			if (Application.Current.Properties.ContainsKey(key))
			{
				return Application.Current.Properties[key]?.ToString();
			}

			return null;
		}

		public string GetManagedConfigValue(string key)
		{
			// ManagedConfigProvider.ManagedConfig must have been assigned first, since it is
			// dereferenced directly.
			return ManagedConfigProvider.ManagedConfig.GetConfigValue(key);
		}

		public DeviceOS GetDeviceOS()
		{
			return DeviceOS.Android;
		}

		public virtual bool HasInternetConnectivity()
		{
			return Connectivity.NetworkAccess == NetworkAccess.Internet;
		}

		public bool IsSplitView()
		{
			if (Device.Idiom == TargetIdiom.Tablet)
			{
				return true;
			}

			return false;
		}

		public string GetDeviceId()
		{
			return Settings.Secure.GetString(Android.App.Application.Context.ContentResolver, Settings.Secure.AndroidId);
		}

		public string GetClientVersion()
		{
			return VersionTracking.CurrentVersion;
		}

		public string GetCountryCode()
		{
			try
			{
				return RegionInfo.CurrentRegion.TwoLetterISORegionName;
			}
			catch (Exception ex)
			{
				_logger.LogError(
					CommonLoggingEventCodes.FailedGettingDeviceRegion,
					ex,
					"Failed getting device region. Defaulting to GB");

				// Any failure to read the region yields "GB" after the error is logged.
				return "GB";
			}
		}

		public async Task ClearSettings()
		{
			Application.Current.Properties.Clear();
			await Application.Current.SavePropertiesAsync();
		}
	}
}
