/*
 * Outcome of reading the credentials kept behind device authentication: a status and, on success,
 * the credentials.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class GetProtectedBioResult
    {
        public GetProtectedBioResult(BioAuthStatus status, Credentials credentials = null)
        {
            Status = status;
            Credentials = credentials;
        }

        public BioAuthStatus Status { get; }
        public Credentials Credentials { get; }
    }
}
