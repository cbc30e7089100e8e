/*
 * Generates, checks and unpacks sector keys, and builds ISectorTransformer objects from them. A
 * key is a Secret whose byte 0 holds a SectorEncryptionAlgorithm value and whose remaining bytes
 * hold the cipher key. This means GenerateKey output can go straight to IsKeyValid,
 * CreateEncryptor or CreateDecryptor. GetKeyInfo is the single table of supported ids and key
 * sizes, and generation, validation and unpacking all consult it. Each path that reads key bytes
 * works on an unprotected copy and zeroes its temporary arrays, so the caller's Secret is left as
 * it was.
 */
using System;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
  /// <summary>
  /// Provider for symmetric encrypting/decrypting fixed sized data using either CBC or XTS mode
  /// </summary> 
  // Class encapsulating the supported encryption/decryption algorithms
  [Obsolete("Use EncryptionKeyHelper instead")]
  public class SectorEncryptionProvider
  {
    //! Protected implementation of Dispose pattern    
    private bool _disposed;

    /// <summary> 
    /// Public constructor
    /// </summary> 
#pragma warning disable 0618 // obsolete type
    public SectorEncryptionProvider()
    {
    }

    /// <summary>
    /// Generates a new random key for use with the selected encryption algorithm.
    /// Algorithms:
    ///  Auto            - same as Aes256_1key_CBC.
    ///  Aes256_1key_CBC - generates random key (AES256 + 1 byte).
    ///  Aes128_1key_CBC - generates random key (AES128 + 1 byte).
    /// </summary>
    public Secret GenerateKey(SectorEncryptionAlgorithm algorithm)
    {
      // Auto is mapped to Aes256_1key_CBC. Unsupported values throw ArgumentOutOfRangeException
      // from generateSecret.
      return generateSecret(algorithm);
    }

    /// <summary>
    /// Instances a new decryptor of the type supported by this provider, using the provided algorithm key and tweak key.
    /// </summary>
    public ISectorTransformer CreateDecryptor(Secret key)
    {
      return CreateTransform(false, key);
    }

    /// <summary>
    /// Instances a new encryptor of the type supported by this provider, using the provided algorithm key and tweak key.
    /// </summary>
    public ISectorTransformer CreateEncryptor(Secret key)
    {
      return CreateTransform(true, key);
    }

    /// <summary>
    /// Checks if the Secret has proper size and contains a supported algorithm.
    /// </summary>
    public bool IsKeyValid(Secret key)
    {
      //Secret should have the algorithm byte followed by the key bytes.
      if (key == null || key.Length < 1)
        return false;

      int nKeysCount;
      int nKeySize;
      // Works on a copy, so unprotecting it to read byte 0 leaves the caller's key protected. The
      // copy is disposed when the block exits.
      using (Secret secret = key.Copy())
      {
        secret.Unprotect();
        // Rejects unknown algorithm bytes, including 0 (Unknown/Auto), and keys shorter than 1 +
        // keys × size. For example, Aes256_1key_CBC needs at least 33 bytes. Longer keys pass,
        // because only a minimum length is checked.
        if (!GetKeyInfo((SectorEncryptionAlgorithm)secret[0], out nKeysCount, out nKeySize) || nKeysCount == 0 || key.Length < nKeySize * nKeysCount + 1)
          return false;
      }
      return true;
    }

    /// <summary>
    /// Instance a new encrypter/decypter of the type supported by this provider, using the provided algorithm key and tweak key.
    /// </summary>
    private ISectorTransformer CreateTransform(bool bEncrypt, Secret secret)
    {
      int nKeysCount;
      int nKeySize;

      using (Secret secretBytes = secret.Copy())
      {
        secretBytes.Unprotect();

        SectorEncryptionAlgorithm algorithm = (SectorEncryptionAlgorithm)secretBytes[0];
        // Same test as IsKeyValid, but a failure throws instead of returning false.
        if (!GetKeyInfo(algorithm, out nKeysCount, out nKeySize) || nKeysCount == 0 || secretBytes.Length < nKeySize * nKeysCount + 1)
          throw new ArgumentOutOfRangeException("secret", "Invalid key specified");

        byte[] keyAlg0 = null;
        byte[] keyAlg1 = null;

        try
        {
          // Both arrays are always filled. With one stored key, keyAlg1 is a duplicate of keyAlg0.
          keyAlg0 = new byte[nKeySize];
          keyAlg1 = new byte[nKeySize];

          // Offset 1 skips the algorithm byte. A second key, when present, starts at 1 + nKeySize,
          // for example byte 17 for two 16-byte keys.
          for (int nIndex = 0; nIndex < nKeySize; ++nIndex)
          {
            keyAlg0[nIndex] = secretBytes[nIndex + 1];
            if (nKeysCount == 1)
              keyAlg1[nIndex] = keyAlg0[nIndex];
            else
              keyAlg1[nIndex] = secretBytes[nIndex + nKeySize + 1];
          }

          ICryptoTransform keyTransform = null;
          ICryptoTransform dataTransform = null;

          try
          {
            SymmetricAlgorithm algorithmToUse = CreateAlgorithm(algorithm);
            // Both CBC ids share this branch; only the key length differs, 32 or 16 bytes.
            if (algorithm == SectorEncryptionAlgorithm.Aes256_1key_CBC || algorithm == SectorEncryptionAlgorithm.Aes128_1key_CBC)
            {
              algorithmToUse.Padding = PaddingMode.None;
              algorithmToUse.Mode = CipherMode.CBC;
              // The temporary Secret wrapping keyAlg0 is disposed as soon as the constructor
              // returns.
              using (Secret secret2 = Secret.FromByteArray(keyAlg0, SecretProtection.none))
                return new CbcSectorTransformer(algorithmToUse, secret2, keyAlg1, bEncrypt);
            }
            else
            {
              // Uses ECB without padding, because the per-block tweak XORs in Xts.cs supply the
              // position dependence for each 16-byte block.
              algorithmToUse.Padding = PaddingMode.None;
              algorithmToUse.Mode = CipherMode.ECB;

              if (bEncrypt)
              {
                keyTransform = algorithmToUse.CreateEncryptor(keyAlg0, null);
              }
              else
              {
                keyTransform = algorithmToUse.CreateDecryptor(keyAlg0, null);
              }
              // The tweak transform is an encryptor even for a decryptor, because XTS derives each
              // tweak by encrypting the address in both directions. keyAlg0 keys the data and
              // keyAlg1 keys the tweak.
              dataTransform = algorithmToUse.CreateEncryptor(keyAlg1, null);

              ISectorTransformer transformerToReturn;
              if (bEncrypt)
                transformerToReturn = new XtsSectorEncryptor(algorithmToUse, keyTransform, dataTransform);
              else
                transformerToReturn = new XtsSectorDecryptor(algorithmToUse, keyTransform, dataTransform);

              // Ownership passes to the returned transformer. Nulling the locals stops the finally
              // block from disposing transforms that are still in use.
              keyTransform = dataTransform = null;
              return transformerToReturn;
            }
          }
          finally
          {
            // Runs only when construction failed before the hand-off, and releases whichever
            // transforms had been created.
            if (keyTransform != null)
              keyTransform.Dispose();
            if (dataTransform != null)
              dataTransform.Dispose();
          }
        }
        finally
        {
          // Wipes the unpacked key bytes on every path, including when an exception is thrown.
          Secret.Zeroize(keyAlg0);
          Secret.Zeroize(keyAlg1);
        }
      }
    }

    /// <summary>
    /// Creates a new instance of an algorithm.
    /// </summary>
    [Obsolete]
    protected virtual SymmetricAlgorithm CreateAlgorithm(SectorEncryptionAlgorithm alg)
    {
      return CryptoFactory.CreateAES();
    }

    /// <summary>
    /// Return information for key
    /// </summary>
    /// <param name="alg">Algorithm that the key is for</param>
    /// <param name="keys">Number of keys stored for this algorithm</param>
    /// <param name="keysize">number of bytes in each key</param>
    /// <returns>True if the algorithm is supported</returns>
    [Obsolete]
    private static bool GetKeyInfo(SectorEncryptionAlgorithm alg, out int keys, out int keysize)
    {
      // Returns the key count and bytes per key for each supported id. Any other id, including 0,
      // reports unsupported and zeros.
      switch (alg)
      {
        case SectorEncryptionAlgorithm.Aes256_1key_CBC: keys = 1; keysize = 32; return true;
        case SectorEncryptionAlgorithm.Aes128_1key_CBC: keys = 1; keysize = 16; return true;
        default: keys = 0; keysize = 0; return false;
      }
    }
    #pragma warning restore 0618

    /// <summary>
    /// Generate a new secret key
    /// </summary>
    [Obsolete]
    internal static Secret generateSecret(Obrabex.Common.Crypto.SectorEncryptionAlgorithm algorithm)
    {
      if (algorithm == SectorEncryptionAlgorithm.Auto)
        algorithm = SectorEncryptionAlgorithm.Aes256_1key_CBC;

      int nKeys, nKeysize;
      if (!GetKeyInfo(algorithm, out nKeys, out nKeysize))
        throw new ArgumentOutOfRangeException("algorithm", "Key for this algorithm cannot be generated");
      // The length is keys × size + 1, for example 1 × 32 + 1 = 33 for Aes256_1key_CBC. Byte 0
      // starts out random and is overwritten below.
      Secret secret = Secret.FromRandomBytes((nKeys * nKeysize) + 1);
      // The Secret must be unprotected to write the algorithm byte, and it is protected again
      // before it is returned.
      secret.Unprotect();
      secret[0] = (byte)algorithm;
      secret.Protect();

      return secret;
    }

    /// <summary> 
    /// Destructor
    /// </summary> 
    ~SectorEncryptionProvider()
    {
      Dispose(false);
    }

    /// <summary> 
    /// Dispose default implementation
    /// </summary> 
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary> 
    /// If the instance is disposed, this method will raise a ObjectDisposedException
    /// </summary> 
    private void throwIfDisposed()
    {
      if (_disposed)
        throw new ObjectDisposedException(GetType().ToString());
    }

    /// <summary>
    /// Protected Dispose implementation, pseudo-standart Dispose pattern
    /// </summary> 
    protected virtual void Dispose(bool disposing)
    {
      // Only the flag is tracked, because the provider holds no other resource.
      if (_disposed) // already disposed
        return;

      // Done
      _disposed = true;
    }
  }
}
