/*
 * A wrapped encryption key with the key that unwraps it (itself encrypted) and its expiry.
 */
using System;

namespace Obrabex.Mobile.Common.Contracts
{
    public class KeyInfo
    {
        public KeyInfo(string id, int algorithm, byte[] wrappedKey, byte[] encryptedKek, DateTime notAfterUtc)
        {
            Id = id;
            Algorithm = algorithm;
            WrappedKey = wrappedKey;
            EncryptedKEK = encryptedKek;
            NotAfterUtc = notAfterUtc;
        }

        public string Id { get; }
        public int Algorithm { get; }
        public byte[] WrappedKey { get; }
        public byte[] EncryptedKEK { get; }
        public DateTime NotAfterUtc { get; }
    }
}
