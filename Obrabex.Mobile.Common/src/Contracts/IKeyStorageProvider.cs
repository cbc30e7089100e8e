/*
 * Hands out the IKeyStorage instance where package keys are kept.
 */
namespace Obrabex.Mobile.Common.Contracts
{
  public interface IKeyStorageProvider
  {
    IKeyStorage GetKeyStorage();
  }
}
