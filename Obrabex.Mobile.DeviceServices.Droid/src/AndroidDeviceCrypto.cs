/*
 * Encrypts the app's stored data with one AES key kept in the Android keystore under a fixed
 * alias, created on first use. Encrypt lets the cipher choose a fresh IV and puts it before the
 * GCM output; Decrypt reads the first 12 bytes back as that IV and checks the 128-bit tag over the
 * rest. Reset deletes the key, after which data encrypted earlier no longer decrypts.
 */
using System;
using Android.Security.Keystore;
using Java.Security;
using Javax.Crypto;
using Javax.Crypto.Spec;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.DeviceServices.Droid
{
    /// <summary>
    /// Encrypts the app's data with an AES key held by the Android keystore: each result is the IV
    /// followed by the AES-GCM cipher text and tag.
    /// </summary>
    public class AndroidDeviceCrypto : IDeviceCrypto
    {
        private const string KeyStoreName = "AndroidKeyStore";
        private const string KeyAlias = "ObrabexDeviceKey";
        private const string Transformation = "AES/GCM/NoPadding";
        /// <summary>
        /// Decrypt takes exactly this many leading bytes as the IV, matching the IV the keystore's
        /// GCM cipher generates.
        /// </summary>
        private const int IvLength = 12;
        /// <summary>
        /// In bits, i.e. a 16-byte tag appended to the cipher text by DoFinal.
        /// </summary>
        private const int TagLength = 128;

        private readonly object _lock = new object();

        public byte[] Encrypt(byte[] data)
        {
            var cipher = Cipher.GetInstance(Transformation);
            // No IV is passed, as keystore keys refuse caller-chosen IVs by default; the cipher
            // makes a random one.
            cipher.Init(CipherMode.EncryptMode, GetKey());
            var iv = cipher.GetIV();
            var encrypted = cipher.DoFinal(data);

            // E.g. 100 input bytes give 12 IV bytes plus 100 cipher bytes plus 16 tag bytes, 128
            // in all.
            var result = new byte[iv.Length + encrypted.Length];
            Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
            Buffer.BlockCopy(encrypted, 0, result, iv.Length, encrypted.Length);
            return result;
        }

        public byte[] Decrypt(byte[] data)
        {
            var cipher = Cipher.GetInstance(Transformation);
            cipher.Init(CipherMode.DecryptMode, GetKey(), new GCMParameterSpec(TagLength, data, 0, IvLength));
            return cipher.DoFinal(data, IvLength, data.Length - IvLength);
        }

        public void Reset()
        {
            lock (_lock)
            {
                // The next GetKey then generates a new key under the same alias.
                LoadKeyStore().DeleteEntry(KeyAlias);
            }
        }

        /// <summary>
        /// The app's key; made on first use and after a reset, so data encrypted before a reset
        /// fails its tag check.
        /// </summary>
        private IKey GetKey()
        {
            lock (_lock)
            {
                var keyStore = LoadKeyStore();
                if (!keyStore.ContainsAlias(KeyAlias))
                {
                    var keyGenerator = KeyGenerator.GetInstance(KeyProperties.KeyAlgorithmAes, KeyStoreName);
                    keyGenerator.Init(new KeyGenParameterSpec.Builder(KeyAlias, KeyStorePurpose.Encrypt | KeyStorePurpose.Decrypt)
                        .SetBlockModes(KeyProperties.BlockModeGcm)
                        .SetEncryptionPaddings(KeyProperties.EncryptionPaddingNone)
                        .Build());
                    return keyGenerator.GenerateKey();
                }

                // Keystore keys take no password, hence null.
                return keyStore.GetKey(KeyAlias, null);
            }
        }

        private static KeyStore LoadKeyStore()
        {
            var keyStore = KeyStore.GetInstance(KeyStoreName);
            keyStore.Load(null);
            return keyStore;
        }
    }
}
