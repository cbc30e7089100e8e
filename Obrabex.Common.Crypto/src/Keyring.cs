/*
 * Binds a keychain to one tag and exposes it as an IKeyring. Signing and encryption use the Id of
 * the entry that the keychain's Get returns for that tag. Decryption and verification pass the tag
 * itself, so the keychain chooses the entry. Only the keychain reference and the tag are stored,
 * so every call asks the keychain again.
 */
using System;
namespace Obrabex.Common.Crypto
{
    [Serializable]
    public class Keyring : IKeyring
    {
        private readonly string _tag;
        private readonly IKeychain _keychain;

        public Keyring(IKeychain keychain, string tag)
        {
            _keychain = keychain;
            _tag = tag;
        }

        public int DefaultKeyId => _keychain.Get(_tag, KeychainEntryOptions.Default).Id;

        public string Tag => _tag;

        public Secret GetKeyCopy(int id)
        {
            if (!_keychain.Get(id)
                .HasTag(_tag))
                throw new InvalidOperationException("Key #" + id + " is not tagged with '" + _tag + "'");
            return _keychain.GetKeyCopy(id);
        }

        /// <summary>
        /// Falls back to the entry that Get(_tag) returns when no Legacy-flagged entry is found.
        /// </summary>
        public int LegacyKeyId => (_keychain.Find(_tag, KeychainEntryOptions.Legacy) ?? _keychain.Get(_tag)).Id;

        public byte[] Sign(byte[] data, int offset, int count, KeychainSignOptions options)
        {
            return _keychain.Sign(_keychain.Get(_tag).Id, data, offset, count, options);
        }

        public byte[] Encrypt(Secret secret, KeychainEncryptOptions options)
        {
            return _keychain.Encrypt(_keychain.Get(_tag).Id, secret, options);
        }

        public Secret Decrypt(byte[] encryptedData, int offset, int count)
        {
            return _keychain.Decrypt(_tag, encryptedData, offset, count);
        }

        public bool Verify(byte[] data, int offset, int count, byte[] signature)
        {
            return _keychain.Verify(_tag, data, offset, count, signature);
        }
    }
}
