using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// Credentials kept on the device, one set per <see cref="CredentialType"/>. Changes are kept
  /// for good by <see cref="Commit"/>.
  /// </summary>
  public interface ICredentialStore
  {
    Task<Credentials> GetCredentials(CredentialType type = CredentialType.Exchange);
    void SetCredentials(CredentialType type, Credentials credentials);
    void DeleteCredentials(CredentialType type);
    Task Commit(CredentialType type);

    Task<GetProtectedBioResult> GetBioProtectedCredentials();
    Task<BioAuthStatus> SaveBioProtectedCredentials(Credentials credentials);

    /// <summary>Saving bio protected credentials shows the device's own scan.</summary>
    bool PerformsImplicitBioScanOnSave { get; }
  }
}
