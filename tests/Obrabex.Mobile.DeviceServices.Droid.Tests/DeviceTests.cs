/*
 * Tests the Android device services. They cover AndroidDeviceCrypto, AndroidCredentialStore with a
 * stubbed biometric check, how BioAuthenticationHandler maps a lockout, and AndroidDeviceSettings
 * reading managed configuration. The constructor starts ActivityThread on a new data folder before
 * each test, and Dispose deletes that folder.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.OS;
using Java.Security;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrabex.Mobile.DeviceServices.Droid.Tests
{
    /// <summary>Each test runs on a device with a new, empty data folder.</summary>
    public class DeviceTests : IDisposable
    {
        /// <summary>A biometric check that answers with a fixed status.</summary>
        class Scan : IBioAuthentication
        {
            readonly BioAuthenticationResultStatus _status;

            public Scan(BioAuthenticationResultStatus status) => _status = status;

            /// <summary>
            /// Always reports Available, whatever allowAlternativeAuthentication is.
            /// </summary>
            public Task<BioAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false) =>
                Task.FromResult(BioAvailability.Available);

            public Task<BioAuthenticationResult> AuthenticateAsync(BioAuthenticationRequestConfiguration configuration, CancellationToken cancellationToken) =>
                Task.FromResult(new BioAuthenticationResult { Status = _status });
        }

        readonly string _dataDir = Path.Combine(Path.GetTempPath(), "obx-device-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// xUnit builds a new instance per test, so every test starts on its own empty data folder.
        /// </summary>
        public DeviceTests() => ActivityThread.Start(_dataDir, new Bundle(), "1.0");

        public void Dispose() => Directory.Delete(_dataDir, true);

        [Fact]
        public void DeviceCryptoRoundTripsAndRefusesDataFromBeforeAReset()
        {
            var crypto = new AndroidDeviceCrypto();
            var data = new byte[] { 1, 2, 3, 4, 5 };
            var encrypted = crypto.Encrypt(data);

            // The slice drops the first 12 and last 16 bytes, leaving the 5 bytes in between to
            // compare with the plaintext.
            Assert.NotEqual(data, encrypted[12..^16]);
            // A separate AndroidDeviceCrypto instance decrypts the result, so the key is not tied
            // to the instance that encrypted it.
            Assert.Equal(data, new AndroidDeviceCrypto().Decrypt(encrypted));

            crypto.Reset();
            // After Reset, data encrypted earlier must fail with a GeneralSecurityException or a
            // subclass of it.
            Assert.ThrowsAny<GeneralSecurityException>(() => crypto.Decrypt(encrypted));
        }

        [Fact]
        public async Task CommittedCredentialsAreReadBackEncryptedAndDeletedForGood()
        {
            var store = new AndroidCredentialStore(new AndroidDeviceCrypto(), new Scan(BioAuthenticationResultStatus.Succeeded));
            store.SetCredentials(CredentialType.Exchange, new Credentials("ann@example.com", "secret", "mail.example.com"));
            await store.Commit(CredentialType.Exchange);
            // The Esi credentials are set but never committed, so the reopened store below must
            // not see them.
            store.SetCredentials(CredentialType.Esi, new Credentials("ann@example.com", "token"));

            // No biometric check is given; plain credentials are read without a scan.
            var reopened = new AndroidCredentialStore(new AndroidDeviceCrypto(), null);
            var credentials = await reopened.GetCredentials(CredentialType.Exchange);
            Assert.Equal(("ann@example.com", "secret", "mail.example.com"), (credentials.Email, credentials.Password, credentials.Server));
            Assert.Null(await reopened.GetCredentials(CredentialType.Esi));
            // The single file under files/credentials must not hold the password as plain text.
            Assert.DoesNotContain("secret", File.ReadAllText(Directory.GetFiles(Path.Combine(_dataDir, "files", "credentials"))[0]));

            reopened.DeleteCredentials(CredentialType.Exchange);
            // The delete lasts: a store opened afterwards finds no Exchange credentials.
            Assert.Null(await new AndroidCredentialStore(new AndroidDeviceCrypto(), null).GetCredentials(CredentialType.Exchange));
        }

        [Theory]
        [InlineData(BioAuthenticationResultStatus.Succeeded, BioAuthStatus.Success)]
        [InlineData(BioAuthenticationResultStatus.Canceled, BioAuthStatus.Cancelled)]
        public async Task BioProtectedCredentialsAreHandedOutOnlyAfterASuccessfulScan(BioAuthenticationResultStatus scan, BioAuthStatus expected)
        {
            var crypto = new AndroidDeviceCrypto();
            Assert.Equal(BioAuthStatus.Success, await new AndroidCredentialStore(crypto, null)
                .SaveBioProtectedCredentials(new Credentials("ann@example.com", "secret", "esi.example.com")));

            // The same crypto instance is used, and only the scan result changes between the rows.
            var result = await new AndroidCredentialStore(crypto, new Scan(scan)).GetBioProtectedCredentials();

            Assert.Equal(expected, result.Status);
            // A cancelled scan yields null credentials; only a successful scan hands out the
            // server.
            Assert.Equal(scan == BioAuthenticationResultStatus.Succeeded ? "esi.example.com" : null, result.Credentials?.Server);
        }

        [Fact]
        public async Task ALockedOutSensorIsReportedAsTooManyAttemptsNotAsAMissingPasscode()
        {
            var handler = new BioAuthenticationHandler(null);
            // ErrorLockout passed with its message must become TooManyAttempts, as the test name
            // says, not a missing-passcode result.
            handler.OnAuthenticationError(AndroidX.Biometric.BiometricPrompt.ErrorLockout, new Java.Lang.String("Too many attempts. Try again later."));
            Assert.Equal(BioAuthenticationResultStatus.TooManyAttempts, (await handler.GetTask()).Status);

            var crypto = new AndroidDeviceCrypto();
            await new AndroidCredentialStore(crypto, null).SaveBioProtectedCredentials(new Credentials("ann@example.com", "secret", "esi.example.com"));
            // The store passes the scan's TooManyAttempts through as
            // BioAuthStatus.TooManyAttempts.
            var result = await new AndroidCredentialStore(crypto, new Scan(BioAuthenticationResultStatus.TooManyAttempts)).GetBioProtectedCredentials();
            Assert.Equal(BioAuthStatus.TooManyAttempts, result.Status);
        }

        [Fact]
        public async Task BioProtectedCredentialsNeverSavedCannotBeRetrieved()
        {
            var result = await new AndroidCredentialStore(new AndroidDeviceCrypto(), new Scan(BioAuthenticationResultStatus.Succeeded)).GetBioProtectedCredentials();

            // Even a successful scan gives RetrievingFailed when nothing was saved.
            Assert.Equal(BioAuthStatus.RetrievingFailed, result.Status);
        }

        [Fact]
        public void SettingsReadTheManagedConfigurationOfTheAppRestrictions()
        {
            var restrictions = new Bundle();
            restrictions.PutString("SDX_ESI_SERVER", "https://localhost:8443");
            restrictions.PutString("SDX_OBRABEX_ID", "ann@example.com");
            // The settings read this static, so it is set from the restrictions bundle before they
            // are created.
            ManagedConfigProvider.ManagedConfig = ManagedConfiguration.CreateFromAppRestrictions(restrictions);

            var settings = new AndroidDeviceSettings(new Prism.Events.EventAggregator(), null);

            Assert.Equal("https://localhost:8443", settings.GetManagedConfigValue("SDX_ESI_SERVER"));
            Assert.Equal("ann@example.com", settings.GetManagedConfigValue("SDX_OBRABEX_ID"));
            // A key missing from the bundle gives null.
            Assert.Null(settings.GetManagedConfigValue("SDX_EXCHANGE_SERVER"));
        }
    }
}
