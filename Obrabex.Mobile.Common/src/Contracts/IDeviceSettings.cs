using System;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// Settings kept on the device, managed configuration and facts about the device.
  /// </summary>
  public interface IDeviceSettings
  {
    event EventHandler<ConnectivityChangedEventArgs> ConnectivityChanged;

    string GetValueAsString(string key);
    bool GetValueAsBool(string key, bool fallback = false);
    Task SetValueAsString(string key, string value);
    Task SetValueAsBool(string key, bool value);
    Task ClearSettings();

    /// <summary>A value set by the device's management (MDM), or null.</summary>
    string GetManagedConfigValue(string key);

    bool HasInternetConnectivity();
    DeviceOS GetDeviceOS();
    string GetDeviceId();
    string GetClientVersion();
    string GetCountryCode();
    bool IsSplitView();
  }
}
