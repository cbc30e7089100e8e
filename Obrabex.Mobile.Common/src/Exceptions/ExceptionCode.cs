/*
 * Error codes of a CredentialException raised while creating a refresh token, under the names its
 * callers use.
 */
namespace Obrabex.Mobile.Common.Exceptions
{
    public static class ExceptionCode
    {
        public const int InvalidCredentials = CredentialExceptionErrorCodes.IncorrectCredentials;
        public const int UnableToCreateRefreshToken = CredentialExceptionErrorCodes.EsiVerificationFailed;
    }
}
