/*
 * Outcome of a device-authentication attempt; Authenticated is true only when Status is Succeeded.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class BioAuthenticationResult
    {
        public bool Authenticated => Status == BioAuthenticationResultStatus.Succeeded;
        public BioAuthenticationResultStatus Status { get; set; }
        public string ErrorMessage { get; set; }
    }
}
