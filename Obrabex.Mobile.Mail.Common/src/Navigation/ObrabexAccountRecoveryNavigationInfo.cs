/*
 * Navigation data for account recovery: the account registration info and the password policy to
 * apply.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class ObrabexAccountRecoveryNavigationInfo
    {
        public ObrabexAccountRecoveryNavigationInfo(AccountRegistrationInfo registrationInfo, EsiPasswordPolicy passwordPolicy)
        {
            RegistrationInfo = registrationInfo;
            PasswordPolicy = passwordPolicy;
        }

        public AccountRegistrationInfo RegistrationInfo { get; }

        public EsiPasswordPolicy PasswordPolicy { get; }
    }
}
