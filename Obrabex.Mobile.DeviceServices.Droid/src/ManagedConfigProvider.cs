/*
 * Holds the process-wide managed configuration, which stays null until something assigns it.
 */
namespace Obrabex.Mobile.DeviceServices.Droid
{
    public static class ManagedConfigProvider
    {
        public static ManagedConfiguration ManagedConfig { get; set; }
    }
}
