/*
 * In-memory credential store holding one Exchange and one Esi credential set. Set and delete
 * replace or clear the matching slot, Commit does nothing, and the biometric operations are not
 * implemented.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestCredentialStore : ICredentialStore
    {
        private Credentials _exchangeCredentials { get; set; }
        private Credentials _esiCredentials { get; set; }

        public TestCredentialStore(Credentials exchangeCreds, Credentials esiCreds)
        {
            _exchangeCredentials = exchangeCreds;
            _esiCredentials = esiCreds;
        }

        /// <summary>
        /// A credential type other than Exchange or Esi returns a null Task itself rather than a
        /// completed task holding null.
        /// </summary>
        public Task<Credentials> GetCredentials(CredentialType type)
        {
            switch (type)
            {
                case CredentialType.Exchange:
                    return Task.FromResult(_exchangeCredentials);
                case CredentialType.Esi:
                    return Task.FromResult(_esiCredentials);
            }

            return null;
        }

        /// <summary>
        /// Types other than Exchange and Esi are ignored, as they are in DeleteCredentials.
        /// </summary>
        public void SetCredentials(CredentialType type, Credentials credentials)
        {
            switch (type)
            {
                case CredentialType.Exchange:
                    _exchangeCredentials = credentials;
                    break;
                case CredentialType.Esi:
                    _esiCredentials = credentials;
                    break;
            }
        }

        public void DeleteCredentials(CredentialType type)
        {
            switch (type)
            {
                case CredentialType.Exchange:
                    _exchangeCredentials = null;
                    break;
                case CredentialType.Esi:
                    _esiCredentials = null;
                    break;
            }
        }

        /// <summary>
        /// Changes are already live in memory once they are set, so there is nothing to persist.
        /// </summary>
        public Task Commit(CredentialType type)
        {
            return Task.CompletedTask;
        }

        public Task<GetProtectedBioResult> GetBioProtectedCredentials()
        {
            throw new System.NotImplementedException();
        }

        public Task<BioAuthStatus> SaveBioProtectedCredentials(Credentials credentials)
        {
            throw new System.NotImplementedException();
        }

        public bool PerformsImplicitBioScanOnSave => false;
    }
}
