/*
 * Keeps credentials per CredentialType in an in-memory cache backed by one file each under the
 * app's "credentials" folder, encrypted with the device key. GetCredentials loads a file on its
 * first request and caches the result; SetCredentials changes only the cache, and Commit writes
 * the cached value (or deletes the file when it is null), so a Set needs a later Commit to
 * persist. Bio-protected credentials are stored with a suffix on the server and handed out only
 * after a successful biometric check. One lock guards both the cache and the files.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Newtonsoft.Json;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.DeviceServices.Droid
{
    /// <summary>
    /// Keeps each kind of credentials in a file of the app, encrypted with the device key. Bio
    /// protected credentials are handed out only after the biometric check.
    /// </summary>
    public class AndroidCredentialStore : ICredentialStore
    {
        private readonly IDeviceCrypto _deviceCrypto;
        private readonly IBioAuthentication _bioAuthentication;
        /// <summary>
        /// Holds null for a type known to have no credentials, so a missing file is not looked for
        /// again on each call.
        /// </summary>
        private readonly Dictionary<CredentialType, Credentials> _credentials = new Dictionary<CredentialType, Credentials>();
        private readonly object _lock = new object();

        public AndroidCredentialStore(IDeviceCrypto deviceCrypto, IBioAuthentication bioAuthentication)
        {
            _deviceCrypto = deviceCrypto;
            _bioAuthentication = bioAuthentication;
        }

        public Task<Credentials> GetCredentials(CredentialType type = CredentialType.Exchange)
        {
            lock (_lock)
            {
                if (!_credentials.TryGetValue(type, out var credentials))
                {
                    var path = GetPath(type);
                    // File bytes are decrypted, read as UTF-8 JSON and deserialized; a missing
                    // file gives null, which is cached too. If decryption throws, as after a
                    // device key reset, nothing is cached.
                    credentials = File.Exists(path)
                        ? JsonConvert.DeserializeObject<Credentials>(Encoding.UTF8.GetString(_deviceCrypto.Decrypt(File.ReadAllBytes(path))))
                        : null;
                    _credentials[type] = credentials;
                }

                return Task.FromResult(credentials);
            }
        }

        public void SetCredentials(CredentialType type, Credentials credentials)
        {
            lock (_lock)
            {
                // Nothing is written here; Commit must follow for the value to reach the file.
                _credentials[type] = credentials;
            }
        }

        public void DeleteCredentials(CredentialType type)
        {
            lock (_lock)
            {
                // Unlike SetCredentials, the file goes at once, so no Commit is needed.
                _credentials[type] = null;
                File.Delete(GetPath(type));
            }
        }

        public Task Commit(CredentialType type)
        {
            lock (_lock)
            {
                // A type never loaded or set has no entry, so Commit leaves its file untouched.
                if (_credentials.TryGetValue(type, out var credentials))
                {
                    if (credentials == null)
                    {
                        File.Delete(GetPath(type));
                    }
                    else
                    {
                        File.WriteAllBytes(GetPath(type), _deviceCrypto.Encrypt(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(credentials))));
                    }
                }
            }

            return Task.CompletedTask;
        }

        public async Task<GetProtectedBioResult> GetBioProtectedCredentials()
        {
            var credentials = await GetCredentials(CredentialType.BioProtected);
            if (credentials == null)
            {
                // No stored bio-protected credentials: fails before any prompt is shown.
                return new GetProtectedBioResult(BioAuthStatus.RetrievingFailed);
            }

            var result = await _bioAuthentication.AuthenticateAsync(
                new BioAuthenticationRequestConfiguration("Obrabex Secure Mail", "Device authentication is required to sign in."),
                CancellationToken.None);
            if (!result.Authenticated)
            {
                // Fail, cancel, no passcode and too many attempts map across; any other status
                // makes ToBioAuthStatus throw.
                return new GetProtectedBioResult(result.Status.ToBioAuthStatus());
            }

            return new GetProtectedBioResult(BioAuthStatus.Success, credentials.ToBioProtectedCredentials());
        }

        public async Task<BioAuthStatus> SaveBioProtectedCredentials(Credentials credentials)
        {
            // The server gets a suffix, e.g. "mail.example" becomes "mail.example_BioProtected";
            // ToBioProtectedCredentials strips it when read back.
            SetCredentials(CredentialType.BioProtected,
                new Credentials(credentials.Email, credentials.Password, $"{credentials.Server}_{CredentialType.BioProtected}"));
            await Commit(CredentialType.BioProtected);
            // Saving shows no prompt and reports Success whenever Commit does not throw.
            return BioAuthStatus.Success;
        }

        /// <summary>The caller scans before saving (see <see cref="SaveBioProtectedCredentials"/>).</summary>
        public bool PerformsImplicitBioScanOnSave => false;

        private static string GetPath(CredentialType type)
        {
            var folder = Path.Combine(Application.Context.FilesDir.Path, "credentials");
            Directory.CreateDirectory(folder);
            // The file name is the enum's numeric value, so renumbering CredentialType would leave
            // stored files under the wrong type.
            return Path.Combine(folder, ((int)type).ToString());
        }
    }
}
