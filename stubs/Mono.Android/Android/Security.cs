// Stand-in for Android.Security.Keystore (Mono.Android): the spec of a key generated in the AndroidKeyStore.
using System;
using Java.Security.Spec;

namespace Android.Security.Keystore
{
    [Flags]
    public enum KeyStorePurpose
    {
        Encrypt = 1,
        Decrypt = 2,
    }

    public static class KeyProperties
    {
        public const string KeyAlgorithmAes = "AES";
        public const string BlockModeGcm = "GCM";
        public const string EncryptionPaddingNone = "NoPadding";
    }

    public sealed class KeyGenParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        KeyGenParameterSpec()
        {
        }

        public string KeystoreAlias { get; private set; }

        /// <summary>AES-256, the keystore's default here.</summary>
        public int KeySize => 256;

        public sealed class Builder : Java.Lang.Object
        {
            readonly KeyGenParameterSpec _spec = new KeyGenParameterSpec();

            /// <summary>
            /// The purposes here, and the block modes and paddings given below, are dropped in this
            /// stub; Android records them in the spec and limits the key's use to them.
            /// </summary>
            public Builder(string keystoreAlias, KeyStorePurpose purposes)
            {
                _spec.KeystoreAlias = keystoreAlias;
            }

            public Builder SetBlockModes(params string[] blockModes) => this;

            public Builder SetEncryptionPaddings(params string[] paddings) => this;

            public KeyGenParameterSpec Build() => _spec;
        }
    }
}
