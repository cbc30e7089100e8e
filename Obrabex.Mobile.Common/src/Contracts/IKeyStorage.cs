/*
 * Keeps cached package keys by package id: one can be read asynchronously, added or deleted.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface IKeyStorage
  {
    Task<CachedPackageKey> GetPackageKey(string packageId);
    void AddPackageKey(CachedPackageKey keyInfo);
    void DeletePackageKey(string packageId);
  }
}
