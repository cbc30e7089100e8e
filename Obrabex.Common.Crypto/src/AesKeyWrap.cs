/*
 * Wraps a key with a block cipher in ECB mode, and unwraps it again. Wrap puts an 8-byte check
 * block of 0xa6 bytes in front of the key and runs six mixing passes over its 64-bit halves.
 * Unwrap runs the same passes backwards and rejects the result unless the check block comes back
 * intact. The Secret overloads unprotect their inputs into temporary arrays and delegate to the
 * byte-array overloads. They zeroize those arrays in finally blocks, so the plaintext key bytes
 * are cleared whether the call succeeds or throws.
 */
using System;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
    using Cip = SymmetricAlgorithm;

    //AES Key Wrap Specification (September 2001)
    //http://csrc.nist.gov/groups/ST/toolkit/documents/kms/key-wrap.pdf

    public class AesKeyWrap
    {
        public static byte[] Wrap(Cip alg, Secret KEK, Secret key)
        {
            // The objects returned by Copy are disposed when these using blocks end, while KEK and
            // key themselves are left undisposed.
            using (var kek = KEK.Copy())
            using (var key2 = key.Copy())
            {
                byte[] kekBytes = null;
                byte[] keyBytes = null;
                try
                {
                    kekBytes = kek.Unprotect()
                        .ToArray();
                    keyBytes = key2.Unprotect()
                        .ToArray();

                    return Wrap(alg, kekBytes, keyBytes);
                }
                finally
                {
                    if (kekBytes != null)
                        Secret.Zeroize(kekBytes);
                    if (keyBytes != null)
                        Secret.Zeroize(keyBytes);
                }
            }
        }

        public static Secret Unwrap(Cip alg, Secret KEK, byte[] keyEncrypted)
        {
            using (var kek = KEK.Copy())
            {
                byte[] kekBytes = null;
                byte[] keyBytes = null;
                try
                {
                    kekBytes = kek.Unprotect()
                        .ToArray();
                    keyBytes = Unwrap(alg, kekBytes, keyEncrypted);

                    return Secret.FromByteArray(keyBytes, SecretProtection.none);
                }
                finally
                {
                    if (kekBytes != null)
                        Secret.Zeroize(kekBytes);
                    if (keyBytes != null)
                        Secret.Zeroize(keyBytes);
                }
            }
        }


        public static byte[] Wrap(Cip alg, byte[] KEK, byte[] key)
        {
            // The passed algorithm object is reconfigured to ECB with no padding, and these
            // settings remain on alg after the method returns. Example: a 16-byte key gives n = 2
            // and a 24-byte X (check block plus two halves), and the loops run 6 × 2 = 12 block
            // encryptions.
            alg.Mode = CipherMode.ECB;
            alg.Padding = PaddingMode.None;

            // One 16-byte cipher block holds the 8-byte check register followed by the current
            // 8-byte key half.
            const int AX = 16;
            byte[] block = new byte[AX];
            try
            {
                // The zero IV has no effect in ECB mode, and each TransformBlock call below
                // encrypts exactly this one block.
                using (var enc = alg.CreateEncryptor(KEK, new byte[16]))
                {
                    // Split X into 64bit blocks
                    var n = key.Length / 8;
                    var X = new byte[8 * (n + 1)];
                    for (var i = 0; i < 8; i++)
                        X[i] = 0xa6;

                    // If key.Length is not a multiple of 8, X is too short for this copy and
                    // BlockCopy throws.
                    Buffer.BlockCopy(key, 0, X, 8, key.Length);

                    for (var j = 0; j < 6; j++)
                    for (var i = 1; i <= n; i++)
                    {
                        Buffer.BlockCopy(X, 0, block, 0, 8);
                        Buffer.BlockCopy(X, i * 8, block, 8, 8);

                        enc.TransformBlock(block, 0, block.Length, block, 0);

                        Buffer.BlockCopy(block, 0, X, 0, 8);
                        // The first half of the encrypted block becomes the new check register,
                        // and the step number n*j+i is XORed into its last byte; Unwrap XORs the
                        // same value back in before decrypting.
                        X[7] ^= (byte)(n * j + i);
                        Buffer.BlockCopy(block, 8, X, i * 8, 8);
                    }

                    return X;
                }
            }
            finally
            {
                if (block != null)
                    Secret.Zeroize(block);
            }
        }

        /// <summary>
        /// Reverses Wrap, where n is one less than the number of 8-byte blocks in the input: a
        /// 24-byte input gives n = 2 and a 16-byte result.
        /// </summary>
        public static byte[] Unwrap(Cip alg, byte[] KEK, byte[] encryptedKey)
        {
            alg.Mode = CipherMode.ECB;
            alg.Padding = PaddingMode.None;

            byte[] r = null;

            const int AX = 16;
            byte[] block = new byte[AX];
            try
            {
                using (var enc = alg.CreateDecryptor(KEK, new byte[16]))
                {
                    // Split X into 64bit blocks
                    var n = encryptedKey.Length / 8 - 1;
                    r = new byte[8 * (n + 1)];
                    Buffer.BlockCopy(encryptedKey, 0, r, 0, r.Length);

                    // Steps run in the exact reverse order of Wrap (j from 5 down, i from n down),
                    // so each decryption undoes the matching encryption.
                    for (var j = 5; j >= 0; j--)
                        for (var i = n; i >= 1; i--)
                        {
                            Buffer.BlockCopy(r, 0, block, 0, 8);
                            block[7] ^= (byte)(n * j + i);
                            Buffer.BlockCopy(r, i * 8, block, 8, 8);

                            enc.TransformBlock(block, 0, block.Length, block, 0);

                            Buffer.BlockCopy(block, 0, r, 0, 8);
                            Buffer.BlockCopy(block, 8, r, i * 8, 8);
                        }

                    // The check block must come back as the eight 0xa6 bytes that Wrap wrote;
                    // otherwise the data is rejected, typically because of a wrong KEK or altered
                    // input.
                    for (var i = 0; i < 8; i++)
                        if (r[i] != 0xa6)
                            throw new CryptographicException(unchecked((int)0x80090005)); // NTE_BAD_DATA

                    // The result is a separate array, so zeroizing the working buffer r in finally
                    // doesn't touch what is returned.
                    var b = new byte[n * 8];
                    Buffer.BlockCopy(r, 8, b, 0, n * 8);
                    return b;
                }
            }
            finally
            {
                Secret.Zeroize(block);
                Secret.Zeroize(r);
            }
        }
    }
}
