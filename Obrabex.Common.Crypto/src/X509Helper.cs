using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// RSA-OAEP encryption to a certificate's key, as stored in "cert#" key values.
    /// </summary>
    internal static class X509Helper
    {
        public static byte[] EncryptOAEP(X509Certificate2 cert, byte[] data)
        {
            using (RSA rsa = cert.GetRSAPublicKey())
                return rsa.Encrypt(data, RSAEncryptionPadding.OaepSHA1);
        }

        public static byte[] DecryptOAEP(X509Certificate2 cert, byte[] data)
        {
            using (RSA rsa = cert.GetRSAPrivateKey())
                return rsa.Decrypt(data, RSAEncryptionPadding.OaepSHA1);
        }
    }
}
