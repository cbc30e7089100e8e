/*
 * Builds the app's ESI services for one server URL, all sharing one set of settings, credential
 * store and storage. Tests sign in through SignIn and then reach each service through its field.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.ESI.Tests
{
    /// <summary>The ESI services of one app on one device, its ESI server preset by managed configuration.</summary>
    public class App
    {
        /// <summary>
        /// The same Settings, Credentials and Storage objects go to every service, so a refresh
        /// token stored by Tokens is what Accounts, Encryption and Packages read.
        /// </summary>
        internal readonly TestDeviceSettings Settings;
        internal readonly TestCredentialStore Credentials = new TestCredentialStore();
        internal readonly TestStorage Storage = new TestStorage();
        public readonly EsiTokenService Tokens;
        public readonly EsiAccountServices Accounts;
        public readonly EsiEncryptionServices Encryption;
        public readonly EsiSentPackageService Packages;
        readonly string _server;

        public App(string server)
        {
            _server = server;
            Settings = new TestDeviceSettings(server);
            var logger = new TestLogger();
            // Tokens is built first because each of the other three services takes it as a
            // dependency.
            Tokens = new EsiTokenService(Settings, Credentials, Storage, logger);
            Accounts = new EsiAccountServices(Settings, Credentials, Storage, logger, Tokens);
            // Each App gets its own key storage, so package keys cached by one app are not seen by
            // another.
            Encryption = new EsiEncryptionServices(Storage, Credentials, Settings, Tokens, logger, new TestKeyStorage());
            Packages = new EsiSentPackageService(Storage, Credentials, Settings, Tokens, logger);
        }

        /// <summary>Signs in as the sign-in page does: the credentials are kept and a refresh token is made from them.</summary>
        public async Task SignIn(string email, string password)
        {
            var credentials = new Credentials(email, password, _server);
            // The credentials are stored under Encrypted before the refresh token is made, and
            // they are replaced even if the server then refuses them.
            Credentials.SetCredentials(CredentialType.Encrypted, credentials);
            await Tokens.CreateOrUpdateRefreshToken(credentials);
        }

        public static AccountRegistrationInfo Registration(string email, string password, string captchaCookie, string captchaAnswer) => new AccountRegistrationInfo
        {
            Firstname = char.ToUpper(email[0]) + email.Substring(1, email.IndexOf('@') - 1),
            Lastname = "Tester",
            Email = email,
            Password = password,
            SecurityQuestions = new SecurityQuestion[0],
            Captcha = new CaptchaResponse(captchaCookie, captchaAnswer)
        };
    }
}
