// Stand-in for Javax.Crypto (Mono.Android): KeyGenerator (AES keys in the AndroidKeyStore), Cipher
// ("AES/GCM/NoPadding": the tag follows the cipher text, a fresh 12-byte IV on each encryption) and
// GCMParameterSpec. The work is done by .NET's AesGcm.
using System;
using System.IO;
using System.Security.Cryptography;
using Java.Security;
using Java.Security.Spec;

namespace Javax.Crypto
{
    public interface ISecretKey : IKey
    {
    }

    /// <summary>A key of the keystore: its material stays inside the stand-in.</summary>
    sealed class KeystoreKey : Java.Lang.Object, ISecretKey
    {
        internal KeystoreKey(byte[] material)
        {
            Material = material;
        }

        internal byte[] Material { get; }
    }

    public class BadPaddingException : GeneralSecurityException
    {
        public BadPaddingException(string message = null) : base(message)
        {
        }
    }

    public class AEADBadTagException : BadPaddingException
    {
        public AEADBadTagException(string message = null) : base(message)
        {
        }
    }

    public sealed class KeyGenerator : Java.Lang.Object
    {
        Android.Security.Keystore.KeyGenParameterSpec _spec;

        KeyGenerator()
        {
        }

        public static KeyGenerator GetInstance(string algorithm, string provider)
        {
            // Any other algorithm or provider gives a plain GeneralSecurityException, where Java
            // throws NoSuchAlgorithmException or NoSuchProviderException.
            if (algorithm != Android.Security.Keystore.KeyProperties.KeyAlgorithmAes || provider != AndroidKeyStore.Name)
            {
                throw new GeneralSecurityException($"{algorithm} KeyGenerator not available from {provider}");
            }

            return new KeyGenerator();
        }

        /// <summary>
        /// A spec of another type fails here with InvalidCastException, where Java's KeyGenerator
        /// throws InvalidAlgorithmParameterException.
        /// </summary>
        public void Init(IAlgorithmParameterSpec @params) => _spec = (Android.Security.Keystore.KeyGenParameterSpec)@params;

        public ISecretKey GenerateKey()
        {
            var material = RandomNumberGenerator.GetBytes(_spec.KeySize / 8);
            // The raw key is saved to a plain file and kept in the key object, while the Android
            // keystore never lets key material out.
            File.WriteAllBytes(AndroidKeyStore.PathOf(_spec.KeystoreAlias), material);
            return new KeystoreKey(material);
        }
    }

    public enum CipherMode
    {
        EncryptMode = 1,
        DecryptMode = 2,
    }

    public sealed class Cipher : Java.Lang.Object
    {
        const int IvLength = 12;

        CipherMode _mode;
        KeystoreKey _key;
        byte[] _iv;
        int _tagLength;

        Cipher()
        {
        }

        public static Cipher GetInstance(string transformation)
        {
            if (transformation != "AES/GCM/NoPadding")
            {
                throw new GeneralSecurityException($"Cannot find any provider supporting {transformation}");
            }

            return new Cipher();
        }

        public void Init(CipherMode opmode, IKey key) => Init(opmode, key, null);

        public void Init(CipherMode opmode, IKey key, IAlgorithmParameterSpec @params)
        {
            _key = key as KeystoreKey ?? throw new InvalidKeyException("No key");
            _mode = opmode;
            var gcm = @params as Spec.GCMParameterSpec;
            if (opmode == CipherMode.DecryptMode && gcm == null)
            {
                throw new InvalidKeyException("IV required when decrypting");
            }

            // An IV passed for encryption is used as is, while a keystore key refuses a caller's
            // IV unless randomized encryption was turned off in its spec.
            _iv = gcm?.GetIV() ?? RandomNumberGenerator.GetBytes(IvLength);
            _tagLength = (gcm?.TLen ?? 128) / 8;
        }

        public byte[] GetIV() => _iv;

        public byte[] DoFinal(byte[] input) => DoFinal(input, 0, input.Length);

        public byte[] DoFinal(byte[] input, int inputOffset, int inputLen)
        {
            using var aes = new AesGcm(_key.Material, _tagLength);
            var data = new ReadOnlySpan<byte>(input, inputOffset, inputLen);
            if (_mode == CipherMode.EncryptMode)
            {
                var output = new byte[inputLen + _tagLength];
                aes.Encrypt(_iv, data, output.AsSpan(0, inputLen), output.AsSpan(inputLen));
                return output;
            }

            if (inputLen < _tagLength)
            {
                throw new AEADBadTagException("Input too short");
            }

            var plain = new byte[inputLen - _tagLength];
            try
            {
                aes.Decrypt(_iv, data.Slice(0, plain.Length), data.Slice(plain.Length), plain);
            }
            catch (AuthenticationTagMismatchException)
            {
                throw new AEADBadTagException("mac check in GCM failed");
            }

            return plain;
        }
    }
}

namespace Javax.Crypto.Spec
{
    public class GCMParameterSpec : Java.Lang.Object, IAlgorithmParameterSpec
    {
        readonly byte[] _iv;

        public GCMParameterSpec(int tLen, byte[] src) : this(tLen, src, 0, src.Length)
        {
        }

        public GCMParameterSpec(int tLen, byte[] src, int offset, int len)
        {
            TLen = tLen;
            _iv = new byte[len];
            Array.Copy(src, offset, _iv, 0, len);
        }

        public int TLen { get; }

        public byte[] GetIV() => (byte[])_iv.Clone();
    }
}
