/*
 * Keeps credentials per credential type in a process-memory dictionary, so nothing outlives the
 * process and Commit has nothing to persist. Setting a type replaces any earlier entry for it, and
 * biometric-protected storage is not supported.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Mail.Services
{
    /// <summary>
    /// In memory credential store
    /// </summary>
    public class MemoryCredentialStore : ICredentialStore
    {
        private readonly Dictionary<CredentialType, Credentials> Creds = new Dictionary<CredentialType, Credentials>(2);

        public Task<Credentials> GetCredentials(CredentialType type)
        {
            // A missing type yields null through TryGetValue's default out value rather than an
            // exception.
            Creds.TryGetValue(type, out var creds);
            return Task.FromResult(creds);
        }

        public void DeleteCredentials(CredentialType type)
        {
            Creds.Remove(type);
        }

        public void SetCredentials(CredentialType type, Credentials credentials)
        {
            // UpdateCredentials completes synchronously, so discarding its returned task loses no
            // work.
            UpdateCredentials(type, credentials);
        }

        public Task Commit(CredentialType type)
        {
            return Task.CompletedTask;
        }

        public Task<GetProtectedBioResult> GetBioProtectedCredentials()
        {
            throw new System.NotSupportedException();
        }

        public Task<BioAuthStatus> SaveBioProtectedCredentials(Credentials credentials)
        {
            throw new System.NotSupportedException();
        }

        public bool PerformsImplicitBioScanOnSave => false;

        private Task UpdateCredentials(CredentialType type, Credentials credentials)
        {
            // Removing first lets Add succeed for a type already present; Add alone would throw on
            // a duplicate key.
            if (Creds.ContainsKey(type))
                Creds.Remove(type);
            Creds.Add(type, credentials);
            return Task.CompletedTask;
        }
    }
}
