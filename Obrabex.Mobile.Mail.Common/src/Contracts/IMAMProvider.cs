/*
 * Declares the MAM provider contract: support and enrollment status, the enrolled account, login
 * with enrollment for an optional identity and startup hint, logout, and lookup of a configuration
 * value by key.
 */
using Obrabex.Mobile.Mail.Common.Hints;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IMAMProvider
    {
        bool IsMAMSupported { get; }
        bool IsEnrolled { get; }
        string EnrolledAccount { get; }
        OpenContainerStartupHint SignInSuccessCallbackHint { get; }
        void LoginAndEnrollAccount(string identity = null, OpenContainerStartupHint hint = null);
        void Logout(string identity = null);
        string GetConfigValue(string key);
    }
}
