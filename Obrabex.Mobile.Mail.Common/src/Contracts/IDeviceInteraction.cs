/*
 * Declares device features used by the mail code: composing an email, checking whether biometric
 * authentication is available for a user, running a biometric scan with optional PIN fallback, and
 * viewing a log file.
 */
using Obrabex.Mobile.Common.Models;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IDeviceInteraction
    {
        bool CanComposeEmail { get; }
        Task ComposeEmail(Obrabex.Mobile.Common.Contracts.IMailMessage message);
        Task<bool> IsBioAuthAvailable(string username, bool ignorePolicyCheckException = false);
        Task<BioAuthenticationResult> PerformBioScan(string title, string reason, bool allowPinFallback = false);        
        Task ViewLogFile(string logFile);
    }
}
