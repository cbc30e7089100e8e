// Stand-in for Java.Security (Mono.Android): the "AndroidKeyStore" KeyStore. The stand-in device's keystore
// keeps each key's material in a file under the app's data folder (keystore/<alias>); the key objects it
// hands out cannot be read, only used by a Cipher, as on a device.
using System;
using System.IO;

namespace Java.Security
{
    public interface IKey
    {
    }

    public class GeneralSecurityException : Java.Lang.Throwable
    {
        public GeneralSecurityException(string message = null) : base(message)
        {
        }
    }

    public class KeyStoreException : GeneralSecurityException
    {
        public KeyStoreException(string message = null) : base(message)
        {
        }
    }

    public class InvalidKeyException : GeneralSecurityException
    {
        public InvalidKeyException(string message = null) : base(message)
        {
        }
    }

    public sealed class KeyStore : Java.Lang.Object
    {
        public interface ILoadStoreParameter
        {
        }

        bool _loaded;

        KeyStore()
        {
        }

        public static KeyStore GetInstance(string type)
        {
            if (type != AndroidKeyStore.Name)
            {
                throw new KeyStoreException($"{type} not found");
            }

            return new KeyStore();
        }

        public void Load(ILoadStoreParameter param) => _loaded = true;

        public bool ContainsAlias(string alias) => File.Exists(Loaded().PathOf(alias));

        public IKey GetKey(string alias, char[] password) =>
            ContainsAlias(alias) ? new Javax.Crypto.KeystoreKey(File.ReadAllBytes(PathOf(alias))) : null;

        public void DeleteEntry(string alias) => File.Delete(Loaded().PathOf(alias));

        KeyStore Loaded() => _loaded ? this : throw new KeyStoreException("KeyStore not loaded");

        string PathOf(string alias) => AndroidKeyStore.PathOf(alias);
    }

    /// <summary>Where the stand-in device's keystore keeps its keys.</summary>
    static class AndroidKeyStore
    {
        internal const string Name = "AndroidKeyStore";

        internal static string PathOf(string alias)
        {
            var folder = System.IO.Path.Combine(Android.App.ActivityThread.DataDir, "keystore");
            Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, Uri.EscapeDataString(alias));
        }
    }
}

namespace Java.Security.Spec
{
    public interface IAlgorithmParameterSpec
    {
    }
}
