/*
 * Declares a keyring: one tag's set of keys, exposing its legacy and default key ids and copies of
 * key values. It signs, encrypts, decrypts and verifies without taking a key id, unlike IKeychain,
 * which needs an id or a tag. IKeychain.CreateKeyring returns one for a given tag.
 */
namespace Obrabex.Common.Crypto
{
  public interface IKeyring
  {
    /// <summary>
    /// The legacy keyId associated with this keyring
    /// </summary>
    int LegacyKeyId { get; }

    /// <summary>
    /// The default keyId for this keyring
    /// </summary>
    int DefaultKeyId { get; }

    /// <summary>
    /// Tag that identifies this keyring
    /// </summary>
    string Tag { get; }

    /// <summary>
    /// Get the key value for [id]
    /// </summary>
    /// <param name="id">key Id</param>
    /// <returns>Secret containing plain text key value</returns>
    Secret GetKeyCopy(int id);

    ///Signs the data in the byte[] starting at the specified offset with the specified length.
    byte[] Sign(byte[] data, int offset, int count, KeychainSignOptions options);

    ///Encrypts the secret and returns the encrypted data.
    byte[] Encrypt(Secret secret, KeychainEncryptOptions options);

    ///Decrypts the data in the byte[] starting at the specified offset with the specified length.
    Secret Decrypt(byte[] encryptedData, int offset, int count);

    ///Verifies the signature over the data in the byte[] starting at the specified offset with the specified length.
    bool Verify(byte[] data, int offset, int count, byte[] signature);
  }
}
