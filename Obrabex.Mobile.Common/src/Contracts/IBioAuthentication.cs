/*
 * Callers can ask for availability, optionally counting alternative authentication, and can run a
 * check with a request configuration and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// The device's biometric check.
  /// </summary>
  public interface IBioAuthentication
  {
    Task<BioAvailability> GetAvailabilityAsync(bool allowAlternativeAuthentication = false);
    Task<BioAuthenticationResult> AuthenticateAsync(BioAuthenticationRequestConfiguration configuration, CancellationToken cancellationToken);
  }
}
