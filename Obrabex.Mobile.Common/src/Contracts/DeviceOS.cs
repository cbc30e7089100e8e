/*
 * Platforms reported by IDeviceSettings.GetDeviceOS; Unknown is the zero default.
 */
namespace Obrabex.Mobile.Common.Contracts
{
  public enum DeviceOS
  {
    Unknown = 0,
    iOS = 1,
    Android = 2,
    Windows = 3,
    Xamarin_Forms_Runtime_Testing = 4
  }
}
