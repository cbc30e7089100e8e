using System;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestAccountServices : IEsiAccountServices
    {
        private DateTime? _accountDeletionDate;

        public RegistrationInformationRequired GetAdditionalInformation(string upn) => RegistrationInformationRequired.Password;

        public EsiCaptcha GetCaptcha(string upn, int width, int height, bool bmpFormat) => new EsiCaptcha
        {
            Cookie = "Cookie",
            Description = "Enter the code, fool!",
            ImageBytes = Array.Empty<byte>()
        };

        public EsiPasswordPolicy GetPasswordPolicy() => new EsiPasswordPolicy
        {
            NumberOfQuestionsToAsk = 2,
            SecurityQuestions = new[] {"Star Wars or Marvel?", "Wakka Wakka or Wookie Wookie?", "Hello, is it me you're looking for?"},
            UserNote = "Choose a password and make sure you don't forget it!",
            PasswordConstraints = new[] {new EsiPasswordConstraint {MaxCount = 24, MinCount = 8, Pattern = "password123"}}
        };

        public AccountRegistrationResult RegisterAccount(AccountRegistrationInfo info) => AccountRegistrationResult.NeedActivation;

        public void ActivateAccount(string activationCode)
        {
        }

        public Task<MobilePolicy> GetMobilePolicy(string upn)
        {
            // Three fixed test user names get ReaderOnly application mode. Every other name gets
            // Full, and both cases use MailboxMode.Both.
            if (upn == "reader@test.com" || upn == "readernocreds@test.com" || upn == "readerexpired@test.com")
                return Task.Run(() => new MobilePolicy
                {
                    MailboxMode = MailboxMode.Both,
                    EsiAppMode = ApplicationMode.ReaderOnly
                });

            return Task.Run(() => new MobilePolicy
            {
                MailboxMode = MailboxMode.Both,
                EsiAppMode = ApplicationMode.Full
            });
        }

        public Task<string> PingAsync(Credentials credentials) => Task.FromResult("Wakka");

        /// <summary>
        /// Schedules deletion seven days after the current UTC time. GetAccountDeletionStatus
        /// returns the same date until the deletion is cancelled.
        /// </summary>
        public Task<DateTime?> RequestAccountDeletion()
        {
            _accountDeletionDate = DateTime.UtcNow.AddDays(7);
            return Task.FromResult(_accountDeletionDate);
        }

        /// <summary>
        /// Clearing the date makes both this result and later status queries return null.
        /// </summary>
        public Task<DateTime?> CancelAccountDeletion()
        {
            _accountDeletionDate = null;
            return Task.FromResult(_accountDeletionDate);
        }

        public Task<DateTime?> GetAccountDeletionStatus() => Task.FromResult(_accountDeletionDate);

        /// <summary>
        /// Returns a model for the given server with a null second argument. The username, return
        /// URL and secret are ignored.
        /// </summary>
        public EsiServerModel TryGetLoginUri(string server, string username, Uri returnUrl, byte[] secret)
        {
            return new EsiServerModel(server, null);
        }
    }
}
