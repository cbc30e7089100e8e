/*
 * Declares the keychain contract. Data is encrypted and signed with a numeric key id, and
 * decrypted or verified with either that id or a keyring tag. Decrypt returns a Secret in the form
 * Encrypt accepts, so the two make a round trip over the same key. Three flag enums shape the
 * calls: encryption and signing options go to Encrypt and Sign, and entry options go to tag
 * lookups. CreateKeyring wraps one tag's keys, and the lookup members return KeychainEntry objects
 * by id or by tag.
 */
using System;
using System.Collections.Generic;

namespace Obrabex.Common.Crypto
{
  /// <summary>
  /// Values combine bitwise; for example, NoHeader | KeyWrap = 3, and None = 0 sets neither.
  /// </summary>
  [Flags]
  public enum KeychainEncryptOptions
  {
    None = 0,
    /// <summary>
    /// NoHeader and KeyWrap use separate bits, 1 and 2, so setting one never masks the other.
    /// </summary>
    NoHeader = 1,
    KeyWrap = 2,
  };

  /// <summary>
  /// Explicitly backed by int. Values combine like the encrypt options, for example NoHeader |
  /// WithNonce = 3.
  /// </summary>
  [Flags]
  public enum KeychainSignOptions : int
  {
    None = 0,
    NoHeader = 1,
    WithNonce = 2
  };

  /// <summary>
  /// Also bit flags, so Legacy | Default = 3 is a valid combined value.
  /// </summary>
  [Flags]
  public enum KeychainEntryOptions
  {
    None = 0,
    Legacy = 1,
    Default = 2,
  };

  /// <summary>
  /// Keychain provides authentication and encryption operations. The implementor provides the key IDs
  /// and key values, and this interface takes care of encrypting/signing data with a key ID and
  /// decrypting/verifying data with a key ID or a tag.
  /// </summary>
  public interface IKeychain
  {
    /// <summary>
    /// Encrypt the data and return the encrypted data as a byte[].
    /// </summary>
    /// <param name="keyId">keyId to use</param>
    /// <param name="plainTextData">plain text to encrypt</param>
    /// <param name="encryptOptions">encryption options</param>
    /// <returns>encrypted text in byte[]</returns>
    byte[] Encrypt(int keyId, Secret plainTextData, KeychainEncryptOptions encryptOptions);

    /// <summary>
    /// Decrypt the byte[] in [encryptedData]. returns secret in the format that
    /// Encrypt accepts as input.
    /// </summary>
    /// <param name="keyId">keyId</param>
    /// <param name="encryptedData">encrypted data</param>
    /// <param name="offset">offset in encryptedData to start at</param>
    /// <param name="count">amount of data, starting at offset in encryptedData, to decrypt</param>
    /// <returns>Secret containing the decrypted plain text</returns>
    Secret Decrypt(int keyId, byte[] encryptedData, int offset, int count);

    /// <summary>
    /// Decrypt the byte[] using a key specified by tag, returns secret in the same format that Encrypt accepts as input
    /// </summary>
    /// <param name="tag">The keyring's tag</param>
    /// <param name="encryptedData">encrypted data</param>
    /// <param name="offset">offset in encryptedData to start at</param>
    /// <param name="count">amount of data, starting at offset in encryptedData, to decrypt</param>
    /// <returns>Secret containing the decrypted plain text</returns>
    Secret Decrypt(string tag, byte[] encryptedData, int offset, int count);

    /// <summary>
    /// Sign the data and return the signature as a byte[].
    /// </summary>
    /// <param name="keyId">keyId to use</param>
    /// <param name="data">data to sign</param>
    /// <param name="offset">starting pos within data</param>
    /// <param name="count">number of bytes, starting at offset, to use</param>
    /// <param name="signOptions">signing options</param>
    /// <returns>the byte[] containing the signature</returns>
    byte[] Sign(int keyId, byte[] data, int offset, int count, KeychainSignOptions signOptions);

    /// <summary>
    /// Verify [signature] generated with [keyId] on [data], starting at offset in data, and [count] bytes.
    /// </summary>
    /// <param name="keyId">keyId used for sign</param>
    /// <param name="data">data that was signed</param>
    /// <param name="offset">starting offset</param>
    /// <param name="count">number of bytes starting at offset</param>
    /// <param name="signature">signature computed over data with the key specified by keyId and Sign()</param>
    /// <returns>true if valid, otherwise false</returns>
    bool Verify(int keyId, byte[] data, int offset, int count, byte[] signature);

    /// <summary>
    /// Verify [signature] generated with the key specified by [tag] on [data], starting at offset in data, and [count] bytes.
    /// </summary>
    /// <param name="tag">The keyring's tag</param>
    /// <param name="data">data that was signed</param>
    /// <param name="offset">starting offset</param>
    /// <param name="count">number of bytes starting at offset</param>
    /// <param name="signature">signature computed over data with the key specified by tag and Sign()</param>
    /// <returns>true if valid, otherwise false</returns>
    bool Verify(string tag, byte[] data, int offset, int count, byte[] signature);

    /// <summary>
    /// The maximum key ID known to the keychain.
    /// </summary>
    /// <returns>the maximum key ID</returns>
    int GetMaxKeyId();

    /// <summary>
    /// Create a keyring associated with the specified tag
    /// </summary>
    /// <param name="tag">Tag that identifies the keyring</param>
    /// <returns>IKeyring instance</returns>
    IKeyring CreateKeyring(string tag);

    /// <summary>
    /// Get the key value for [keyId].
    /// </summary>
    /// <param name="keyId">key Id</param>
    /// <returns>Secret containing plain text key value</returns>
    Secret GetKeyCopy(int keyId);

    /// <summary>
    /// Description:
    ///   Converts the legacy prefixed or the newer type prefixed secret value to a secret.
    ///
    /// Inputs:
    ///    value: The secret value to decrypt.
    ///
    /// Outputs:
    ///    Return value: The decrypted secret.
    /// </summary>
    /// <param name="value">string value</param>
    /// <returns>decrypted value</returns>
    Secret DecryptKeyValue(string value);

    /// <summary>
    /// Lookups by key id. Find and Get share a signature, so how they differ is up to the
    /// implementer.
    /// </summary>
    KeychainEntry Find(int keyId);
    KeychainEntry Get(int keyId);

    /// <summary>
    /// Tag lookups take KeychainEntryOptions to narrow which entries of the tag are meant.
    /// </summary>
    KeychainEntry Find(string tag, KeychainEntryOptions options);
    KeychainEntry Get(string tag, KeychainEntryOptions options);

    /// <summary>
    /// Returns a sequence rather than one entry, so a tag can map to several entries.
    /// </summary>
    IEnumerable<KeychainEntry> FindAll(string tag, KeychainEntryOptions options);
    };
}
