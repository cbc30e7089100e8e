/*
 * Declares a single method that turns a type and string value into a Secret.
 */
namespace Obrabex.Common.Crypto
{
  public interface IKeychainUnwrapProvider
  {
    Secret TryUnwrap(string type, string value);
  }
}
