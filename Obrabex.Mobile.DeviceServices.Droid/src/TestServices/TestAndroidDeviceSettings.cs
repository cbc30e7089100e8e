using Obrabex.Mobile.Common.Contracts;
using Prism.Events;

namespace Obrabex.Mobile.DeviceServices.Droid.TestServices
{
    /// <summary>
    /// The device's settings for the test setup, which always counts as online.
    /// </summary>
    public class TestAndroidDeviceSettings : AndroidDeviceSettings
    {
        public TestAndroidDeviceSettings(IEventAggregator eventAggregator, ILogger logger)
            : base(eventAggregator, logger)
        {
        }

        public override bool HasInternetConnectivity()
        {
            return true;
        }
    }
}
