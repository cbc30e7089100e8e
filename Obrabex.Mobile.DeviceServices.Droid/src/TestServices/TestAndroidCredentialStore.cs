using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.DeviceServices.Droid.TestServices
{
    /// <summary>
    /// The device's credential store for the test setup, starting with the fixed test logins (not
    /// committed) that the test device services use.
    /// </summary>
    public class TestAndroidCredentialStore : AndroidCredentialStore
    {
        public TestAndroidCredentialStore(IDeviceCrypto deviceCrypto, IBioAuthentication bioAuthentication)
            : base(deviceCrypto, bioAuthentication)
        {
            SetCredentials(CredentialType.Exchange, new Credentials("tester@example.com", "YOUR_PASSWORD", "mail.testlab.example"));
            SetCredentials(CredentialType.Esi, new Credentials("tester@example.com", "YOUR_PASSWORD", "des.testlab.example"));
        }
    }
}
