using System;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    /// <summary>
    /// Why and how the sign-in page is shown.
    /// </summary>
    [Flags]
    public enum AuthFlags
    {
        None = 0,
        Push = 1,
        Landing = 2,
        RetryAuth = 4,
        TokenExpired = 8,
        ForceLogin = 16,
        MoveToModuleNavigation = 32,
        NoAttemptAutoAuth = 64,
        IsUpdatingToken = 128,
        ShowNoAccount = 256,
        ExchangeCredentials = 512,
        IsMailboxTypeMismatch = 1024,
        Oidc = 2048
    }
}
