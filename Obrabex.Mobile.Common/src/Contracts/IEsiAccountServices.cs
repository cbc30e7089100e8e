using System;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface IEsiAccountServices
  {
    EsiPasswordPolicy GetPasswordPolicy();
    RegistrationInformationRequired GetAdditionalInformation(string upn);
    EsiCaptcha GetCaptcha(string upn, int width, int height, bool bmpFormat);
    AccountRegistrationResult RegisterAccount(AccountRegistrationInfo info);
    void ActivateAccount(string activationCode);
    Task<MobilePolicy> GetMobilePolicy(string upn);
    EsiServerModel TryGetLoginUri(string server, string username, Uri returnUrl, byte[] secret);
    Task<string> PingAsync(Credentials credentials);

    /// <summary>
    /// Requests the deletion of a user's account.
    /// </summary>
    /// <returns>The date/ time the account will finally be deleted on.</returns>
    Task<DateTime?> RequestAccountDeletion();

    /// <summary>
    /// Cancels the request to delete an account.
    /// </summary>
    /// <returns>null if unsuccessfull, the date/ time the account will finally be deleted on otherwise.</returns>
    Task<DateTime?> CancelAccountDeletion();

    /// <summary>
    /// Queries the status of an account deletion.
    /// </summary>
    /// <returns>The date/ time the account will finally be deleted on. Null if no deletion has been requested (or it was cancelled).</returns>
    Task<DateTime?> GetAccountDeletionStatus();
  }
}
