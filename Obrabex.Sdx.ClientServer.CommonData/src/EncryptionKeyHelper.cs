/*
 * Creates, packs and unpacks symmetric content keys held in Secret objects, and wraps them with
 * RSA certificates. A packed key is the raw key bytes with one leading byte that holds the
 * EncryptionAlgorithm value. UnpackKey also accepts bare 16- and 32-byte keys that have no such
 * byte. EncryptToCertificate encrypts a raw key with the certificate's RSA public key and packs
 * the ciphertext under an RSA tag. DecryptWithCertificate reads that tag back to choose the OAEP
 * padding and decrypts with the private key.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    /// <summary>
    /// Helpers for handling the EncryptionKey enum, and generating and interpreting "packed keys"
    /// </summary>
    public static class EncryptionKeyHelper
    {
        /// <summary>
        /// Generate a new random packed key for an algorithm
        /// </summary>
        public static Secret GeneratePackedKey(EncryptionAlgorithm encryptionAlgorithm)
        {
            // The random buffer is one byte longer than the key so that byte 0 can be overwritten
            // with the tag, giving 17 bytes for AES-128 and 33 for AES-256. Other algorithms throw
            // NotImplementedException.
            Secret packedKey = encryptionAlgorithm switch
            {
                EncryptionAlgorithm.Aes128_1key_CBC => Secret.FromRandomBytes(1 + 16),
                EncryptionAlgorithm.Aes256_1key_CBC => Secret.FromRandomBytes(1 + 32),
                _ => throw new NotImplementedException()
            };
            // The tag is written between Unprotect and Protect, and the same Secret is returned
            // after Protect.
            packedKey.Unprotect();
            packedKey[0] = (byte)encryptionAlgorithm;
            packedKey.Protect();
            return packedKey;
        }

        /// <summary>
        /// Generate a new random "raw key" for an algorithm
        /// </summary>
        public static Secret GenerateRawKey(EncryptionAlgorithm encryptionAlgorithm)
        {
            // These are the sizes GeneratePackedKey uses without the tag byte: 16 bytes for
            // AES-128 and 32 for AES-256.
            return encryptionAlgorithm switch
            {
                EncryptionAlgorithm.Aes128_1key_CBC => Secret.FromRandomBytes(16),
                EncryptionAlgorithm.Aes256_1key_CBC => Secret.FromRandomBytes(32),
                _ => throw new NotImplementedException()
            };
        }

        /// <summary>
        /// Converts a "raw" key into a key packed with the encryption format specifier
        /// </summary>
        public static Secret PackKey(EncryptionAlgorithm algorithm, Secret rawKey)
        {
            if (rawKey == null) throw new ArgumentNullException("rawKey");
            // Unprotect runs on a copy, so rawKey itself is not touched, and the copy is disposed
            // when the block ends.
            using (var rawKeyBytes = rawKey.Copy().Unprotect())
            {
                // Byte 0 takes the tag and bytes 1..n take the raw key, so a 32-byte key becomes
                // 33 bytes.
                var packed = Secret.FromByteArray(new byte[rawKeyBytes.Length + 1], SecretProtection.None);
                packed[0] = (byte)algorithm;
                for (int i = 0; i < rawKeyBytes.Length; i++) packed[i + 1] = rawKeyBytes[i];
                return packed.Protect();
            }
        }

        /// <summary>
        /// Get the content key algorithm
        /// </summary>
        public static EncryptionAlgorithm GetAlgorithm(Secret packedKey)
        {
            // The unpacked key is disposed at once and only the algorithm is kept. A null
            // packedKey gives Unknown, because UnpackKey returns null and using accepts null.
            using (UnpackKey(packedKey, out var alg))
                return alg;
        }

        /// <summary>
        /// Take a packed key and extract the algorithm and raw key (which is still encrypted)
        /// </summary>
        public static Secret UnpackKey(Secret packedKey)
        {
            return UnpackKey(packedKey, out _);
        }

        /// <summary>
        /// Take a packed key and extract the algorithm and raw key (which is still encrypted)
        /// </summary>
        public static Secret UnpackKey(Secret packedKey, out EncryptionAlgorithm algorithm)
        {
            algorithm = EncryptionAlgorithm.Unknown;
            if (packedKey == null) return null;

            using (var packedBytes = packedKey.Copy().Unprotect())
            {
                // The plain array is used for the length checks and slicing, and the finally block
                // zeroes it whether a key is returned or an exception is thrown.
                byte[] q = packedBytes.ToArray();
                try
                {
                    // Lengths 17 and 33 fit a tag plus an AES-128 or AES-256 key. Lengths above 65
                    // fit a tag plus RSA ciphertext, e.g. 257 bytes for a 2048-bit key. For a
                    // known tag, every byte after the tag is returned.
                    if (((q.Length == 17) || (q.Length == 33)) || (q.Length > 65))
                    {
                        // New algorithm
                        algorithm = (EncryptionAlgorithm)packedBytes[0];
                        switch (algorithm)
                        {
                            case EncryptionAlgorithm.Aes128_1key_CBC:
                            case EncryptionAlgorithm.Aes256_1key_CBC:
                            case EncryptionAlgorithm.RsaOaepSha1:
                            case EncryptionAlgorithm.RsaOaepSha256:
                                return Secret.FromByteArray(q, 1, q.Length - 1, SecretProtection.None).Protect();
                            default:
                                // An unrecognised tag is still stripped when the length matches a
                                // tagged AES key, and algorithm keeps that unrecognised value. A
                                // longer buffer with an unknown tag falls through to the checks
                                // below and throws.
                                if (q.Length == 33 || q.Length == 17)
                                    return Secret.FromByteArray(q, 1, q.Length - 1, SecretProtection.None).Protect();
                                break;
                        }
                    }
                    // A 16- or 32-byte buffer has no tag, so it is returned whole and the
                    // algorithm is inferred from its length. Any other length, e.g. 20, reaches
                    // the exception.
                    if (q.Length == 16)
                    {
                        // Unspecified, assume AES128
                        algorithm = EncryptionAlgorithm.Aes128_1key_CBC;
                        return Secret.FromByteArray(q, 0, q.Length, SecretProtection.None).Protect();
                    }
                    if (q.Length == 32)
                    {
                        // Unspecified, assume AES256
                        algorithm = EncryptionAlgorithm.Aes256_1key_CBC;
                        return Secret.FromByteArray(q, 0, q.Length, SecretProtection.None).Protect();
                    }
                    throw new CryptographicException(string.Format("Invalid algorithm or key type: {0}/{1}", q.Length, q.FirstOrDefault()));
                }
                finally
                {
                    Secret.Zeroize(q);
                }
            }
        }

        /// <summary>
        /// Encrypt a message key with an X.509 certificate. Key algorithm is implicit in certificate.
        /// </summary>
        public static Secret EncryptToCertificate(X509Certificate2 certificate, EncryptionAlgorithm algorithm, Secret key)
        {
            using (var keyCopy = key.Copy().Unprotect())
            using (var rsaCertPublicKey = certificate.GetRSAPublicKey())
            {
                // GetRSAPublicKey gives null for a certificate without an RSA key.
                if (rsaCertPublicKey == null) throw new InvalidOperationException("RSA public key is required");
                byte[] msgKey = keyCopy.ToArray();
                try
                {
                    // Only RsaOaepSha1 selects SHA-1 padding. Any other value selects OAEP-SHA256
                    // and is still written as the tag, and DecryptWithCertificate reads the
                    // padding back from that tag.
                    var padding = algorithm == EncryptionAlgorithm.RsaOaepSha1 ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.OaepSHA256;
                    byte[] cipher = rsaCertPublicKey.Encrypt(msgKey, padding);
                    return PackKey(algorithm, Secret.FromByteArray(cipher, SecretProtection.None));
                }
                finally
                {
                    Secret.Zeroize(msgKey);
                }
            }
        }

        /// <summary>
        /// Decrypt a message key with an X.509 certificate.
        /// </summary>
        public static Secret DecryptWithCertificate(X509Certificate2 certificate, Secret key)
        {
            // A null key yields a null k and Unknown, which reaches the default branch and throws.
            // The finally block tolerates the null k.
            var k = UnpackKey(key, out var algorithm);
            try
            {
                switch (algorithm)
                {
                    case EncryptionAlgorithm.RsaOaepSha1:
                    case EncryptionAlgorithm.RsaOaepSha256:
                        using (var rsaCertPrivateKey = certificate.GetRSAPrivateKey())
                        {
                            if (rsaCertPrivateKey == null) throw new InvalidOperationException("RSA private key is required");
                            var padding = algorithm == EncryptionAlgorithm.RsaOaepSha1 ? RSAEncryptionPadding.OaepSHA1 : RSAEncryptionPadding.OaepSHA256;
                            byte[] plain = rsaCertPrivateKey.Decrypt(k.Unprotect().ToArray(), padding);
                            try
                            {
                                return Secret.FromByteArray(plain, 0, plain.Length, SecretProtection.None).Protect();
                            }
                            finally
                            {
                                // The decrypted bytes are zeroed after they have been copied into
                                // the returned Secret.
                                Secret.Zeroize(plain);
                            }
                        }
                    default:
                        throw new CryptographicException("Invalid algorithm or key type");
                }
            }
            finally
            {
                k?.Dispose();
            }
        }

        /// <summary>
        /// Check if the algorithm is an RSA certificate based key
        /// </summary>
        public static bool IsRSA(EncryptionAlgorithm alg)
        {
            return (alg == EncryptionAlgorithm.RsaOaepSha1 || alg == EncryptionAlgorithm.RsaOaepSha256);
        }
    }
}
