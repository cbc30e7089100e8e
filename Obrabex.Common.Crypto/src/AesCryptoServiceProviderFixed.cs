/*
 * Provides an Aes implementation that imports raw key bytes straight into the Windows CryptoAPI
 * provider held inside an AesCryptoServiceProvider, reaching that provider's non-public types,
 * fields and methods by reflection. The static constructor runs init once to locate those members
 * and to try one key import. Its result decides, for every instance, whether CreateEncryptor and
 * CreateDecryptor go through importSymmetricKey and the internal transform overloads, or simply
 * call the wrapped provider. All other members forward to the wrapped provider instance.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
    internal class AesCryptoServiceProviderFixed : Aes
    {
        #region Compatibility

        /// <summary>
        /// These reflection results are found by init and shared by all instances; they are only
        /// meaningful when s_compatible is true.
        /// </summary>
        static Type s_tSafeCapiKeyHandle, s_tKeyFlags;
        static object s_invalidHandle, s_KeyFlagsExportable;
        static bool s_compatible;

        static MethodInfo s_mCryptImportKey;
        static FieldInfo s_fCspHandle;
        static PropertyInfo s_pKeyIsInvalid;
        static MethodInfo s_mCreateEncryptor, s_mCreateDecryptor;

        static AesCryptoServiceProviderFixed()
        {
            s_compatible = init();
        }

        public static bool IsCompatible { get { return s_compatible; } }

        /// <summary>
        /// Returns false as soon as any needed type, property, field or method is missing, and any
        /// exception during probing is caught and also gives false, so type initialization never
        /// fails here.
        /// </summary>
        static bool init()
        {
            try
            {
                using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
                {
                    Type tAesCryptoServiceProvider = aes.GetType();
                    var assembly = tAesCryptoServiceProvider.Assembly;
                    Type tUnsafeNativeMethods = assembly.GetType("System.Security.Cryptography.CapiNative+UnsafeNativeMethods");

                    s_tSafeCapiKeyHandle = assembly.GetType("Microsoft.Win32.SafeHandles.SafeCapiKeyHandle");
                    //didn't find the types. something varied at all: bail out
                    if (s_tSafeCapiKeyHandle == null || tUnsafeNativeMethods == null)
                        return false;

                    var pInvalidHandle = s_tSafeCapiKeyHandle.GetProperty("InvalidHandle", BindingFlags.Static | BindingFlags.NonPublic);
                    if (pInvalidHandle == null)
                        return false;
                    s_invalidHandle = pInvalidHandle.GetValue(null, null);

                    s_fCspHandle = tAesCryptoServiceProvider.GetField("m_cspHandle", BindingFlags.Instance | BindingFlags.NonPublic);

                    if (s_fCspHandle == null)
                        return false;

                    s_tKeyFlags = tAesCryptoServiceProvider.Assembly.GetType("System.Security.Cryptography.CapiNative+KeyFlags");
                    // Converts 0x1 into the internal KeyFlags enum type, because reflective
                    // invocation needs an argument of the parameter's own type rather than a plain
                    // int.
                    s_KeyFlagsExportable = Enum.ToObject(s_tKeyFlags, 0x1);

                    s_mCryptImportKey = tUnsafeNativeMethods.GetMethod("CryptImportKey", BindingFlags.Static | BindingFlags.Public);

                    //test the logic
                    object sk = importSymmetricKey(aes, new byte[32]);

                    if (sk == null)
                        return false;

                    using (sk as IDisposable)
                    {
                        s_mCreateEncryptor = tAesCryptoServiceProvider.GetMethod("CreateEncryptor", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { sk.GetType(), typeof(byte[]) }, null);
                        s_mCreateDecryptor = tAesCryptoServiceProvider.GetMethod("CreateDecryptor", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { sk.GetType(), typeof(byte[]) }, null);

                        if (s_mCreateDecryptor == null || s_mCreateEncryptor == null)
                            return false;
                    }
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        [System.Security.SecurityCritical]
        internal static object importSymmetricKey(AesCryptoServiceProvider aes, byte[] key)
        {
            unsafe
            {
                // Only 16, 24 or 32 byte keys are accepted; a null key or any other length throws
                // before anything is allocated.
                if (key == null || (key.Length != 128 / 8 && key.Length != 192 / 8 && key.Length != 256 / 8))
                    throw new ArgumentException("key");

                // The blob is the 12-byte header followed by the raw key, so a 32-byte key gives a
                // 44-byte blob.
                byte[] blob = new byte[Marshal.SizeOf(typeof(BLOBHEADER_WITH_SIZE)) + key.Length];

                fixed (byte* pBlob = blob)
                {
                    BLOBHEADER_WITH_SIZE* pHead = (BLOBHEADER_WITH_SIZE*)pBlob;
                    pHead->bType = 0x08; // PLAINTEXTKEYBLOB;
                    pHead->bVersion = 0x02; // CUR_BLOB_VERSION;
                    pHead->reserved = 0; // reserved
                    pHead->aiKeyAlg = key.Length == 128 / 8 ? 0x0000660E : key.Length == 192 / 8 ? 0x0000660F : 0x00006610; //AES 128, AES 192, AES 256
                    pHead->keySize = key.Length;
                }

                // The arguments follow CryptImportKey's parameter order: provider handle, blob,
                // blob length, the invalid handle as the import key, the flags, and a null slot.
                // Reflection writes the out key handle back into mps[5], which is why the result
                // is read from the array.
                object[] mps = new object[] { s_fCspHandle.GetValue(aes), blob, (int)blob.Length, s_invalidHandle, s_KeyFlagsExportable, null };

                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                    // The key is copied into the blob inside the try, so the finally wipes the
                    // blob even when the copy or the import throws.
                    Buffer.BlockCopy(key, 0, blob, Marshal.SizeOf(typeof(BLOBHEADER_WITH_SIZE)), key.Length);
                    if (!Convert.ToBoolean(s_mCryptImportKey.Invoke(null, BindingFlags.Default, null, mps, null), null))
                        throw new CryptographicException(Marshal.GetLastWin32Error());
                    return mps[5];
                }
                finally
                {
                    var csk = mps[5];
                    if (csk != null)
                    {
                        // The IsInvalid property is looked up from the first key handle seen and
                        // cached for all later calls.
                        s_pKeyIsInvalid = s_pKeyIsInvalid ?? csk.GetType().GetProperty("IsInvalid");
                        if (s_pKeyIsInvalid != null && !Convert.ToBoolean(s_pKeyIsInvalid.GetValue(csk, null), null))
                        {
                            // For a valid handle, the key is given the provider handle through
                            // SetParentCsp; this runs on both the success path and the exception
                            // path.
                            var SetParentCsp = csk.GetType().GetMethod("SetParentCsp", BindingFlags.Instance | BindingFlags.NonPublic);
                            if (SetParentCsp != null)
                                SetParentCsp.Invoke(csk, BindingFlags.Default, null, new object[] { mps[0] }, null);

                        }
                    }

                    Secret.Zeroize(blob);
                }
            }
        }


        [StructLayout(LayoutKind.Sequential)]
        private struct BLOBHEADER_WITH_SIZE
        {
            public byte bType;
            public byte bVersion;
            public short reserved;
            public int aiKeyAlg;
            public int keySize;
        }

        #endregion

        private AesCryptoServiceProvider _aes = new AesCryptoServiceProvider();

        public override ICryptoTransform CreateEncryptor(byte[] key, byte[] iv)
        {
            // When init failed, the standard provider builds the transform from the same key and
            // IV; the base class's parameterless CreateEncryptor also lands here, passing the Key
            // and IV properties.
            return s_compatible ? run(true, key, iv) : _aes.CreateEncryptor(key, iv);
        }

        public override ICryptoTransform CreateDecryptor(byte[] key, byte[] iv)
        {
            return s_compatible ? run(false, key, iv) : _aes.CreateDecryptor(key, iv);
        }

        private ICryptoTransform run(bool encrypt, byte[] key, byte[] iv)
        {
            // The transform receives its own copy of the IV, so the caller's array stays separate
            // from it.
            if (iv != null)
                iv = (byte[])iv.Clone();

            object sk;
            // The imported key handle is disposed when this method returns, after the internal
            // overload has built the transform from it.
            using ((sk = importSymmetricKey(_aes, key)) as IDisposable)
            {
                object[] mps = new object[] { sk, iv };

                return (ICryptoTransform)(encrypt ? s_mCreateEncryptor : s_mCreateDecryptor).Invoke(_aes, mps);
            }
        }

        /// <summary>
        /// Key, IV, sizes, mode and padding all live on the wrapped provider, so the parameterless
        /// base-class overloads read back whatever was set here.
        /// </summary>
        public override byte[] Key
        {
            get
            {
                return _aes.Key;
            }

            set
            {
                _aes.Key = value;
            }
        }

        public override int KeySize
        {
            get
            {
                return _aes.KeySize;
            }

            set
            {
                _aes.KeySize = value;
            }
        }

        public override int BlockSize
        {
            get
            {
                return _aes.BlockSize;
            }

            set
            {
                _aes.BlockSize = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _aes != null)
            {
                _aes.Dispose();
                _aes = null;
            }
            base.Dispose(disposing);
        }

        public override byte[] IV { get => _aes.IV; set => _aes.IV = value; }

        public override KeySizes[] LegalBlockSizes
        {
            get
            {
                return _aes.LegalBlockSizes;
            }
        }

        public override KeySizes[] LegalKeySizes
        {
            get
            {
                return _aes.LegalKeySizes;
            }
        }

        public override int FeedbackSize
        {
            get
            {
                return _aes.FeedbackSize;
            }

            set
            {
                _aes.FeedbackSize = value;
            }
        }

        public override CipherMode Mode
        {
            get
            {
                return _aes.Mode;
            }

            set
            {
                _aes.Mode = value;
            }
        }

        public override PaddingMode Padding
        {
            get
            {
                return _aes.Padding;
            }

            set
            {
                _aes.Padding = value;
            }
        }

        /// <summary>
        /// Generated keys and IVs are stored on the wrapped provider and read back through the Key
        /// and IV properties.
        /// </summary>
        public override void GenerateKey()
        {
            _aes.GenerateKey();
        }

        public override void GenerateIV()
        {
            _aes.GenerateIV();
        }
    }
}
