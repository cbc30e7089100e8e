/*
 * Integer codes name why a credential operation failed. They cover mailbox, ESI and EWS checks,
 * saving, loading and deleting credentials and certificates, and bio-protected keychain entries.
 * The values run from 1 to 17 without gaps.
 */
namespace Obrabex.Mobile.Common.Exceptions
{
  public static class CredentialExceptionErrorCodes
  {
    public const int MailboxVerificationFailed = 1;
    public const int EsiVerificationFailed = 2;
    public const int FailedSavingUserCredentials = 3;
    public const int FailedDeletingSavedCredentials = 4;
    public const int FailedLoadingUserCredentials = 5;

    public const int FailedLoadingUserCertificate = 6;
    public const int UserCertificateNotFound = 7;
    public const int FailedLoadingEsiCertificate = 8;
    public const int EsiCertificateNotFound = 9;
    public const int FailedSavingDeviceCertificates = 10;
    public const int UserNotFound = 11;
    public const int IncorrectCredentials = 12;
    public const int AccessDenied = 13;
    public const int EwsVerificationFailed = 14;
    public const int CredentialsNotFound = 15;

    // Keychain settings.
    public const int FailedLoadingBioProtectedUserCredentials = 16;
    /// <summary>
    /// This is the highest code in use; every value here is distinct, so a new code needs a number
    /// not listed.
    /// </summary>
    public const int FailedSavingBioProtectedUserCredentials = 17;
  }
}
