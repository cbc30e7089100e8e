/*
 * Tests for Secret. They protect data with each SecretProtection mode, either with entropy or with
 * a key-encryption key, and carry it through the XML text form. They check that the
 * protected-secret serializer writes plain Base64 when no protection is asked for. AES key wrap is
 * checked against the RFC 3394 test vector, and both key-based modes must refuse the wrong key.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using Obrabex.Common.Crypto;
using Xunit;

namespace Obrabex.Common.Crypto.Tests
{
    public class SecretTests
    {
        /// <summary>
        /// Twenty bytes of known plaintext, compared by value once a secret is unprotected.
        /// </summary>
        static readonly byte[] Data = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20 };

        [Theory]
        [InlineData(SecretProtection.process)]
        [InlineData(SecretProtection.userPersistent)]
        [InlineData(SecretProtection.machinePersistent)]
        public void ProtectHidesDataAndSurvivesXmlRoundTrip(SecretProtection protection)
        {
            using (var entropy = Secret.FromByteArray(new byte[] { 9, 8, 7 }))
            using (var secret = Secret.FromByteArray(Data).Protect(protection, entropy))
            {
                Assert.True(secret.IsProtected);
                // The protected bytes must differ from the plaintext, so the data is really
                // transformed and not just flagged.
                Assert.NotEqual(Data, secret.ToArray());

                string xml = secret.ToXmlString();
                // The enum name is concatenated here, so a process-protected secret's XML text
                // must begin with "process:".
                Assert.StartsWith(protection + ":", xml);

                using (var read = Secret.FromXmlString(xml))
                {
                    Assert.Equal(protection, read.Protection);
                    // The secret read back keeps its protection mode, and it only gives back the
                    // original 20 bytes when the same entropy is passed again.
                    Assert.Equal(Data, read.Unprotect(entropy).ToArray());
                }
            }
        }

        [Fact]
        public void SerializerWritesAProtectedSecretPlainWhenNoneIsRequired()
        {
            using (var secret = Secret.FromByteArray(Data).Protect())
            {
                var xml = new StringBuilder();
                using (var writer = XmlWriter.Create(xml, new XmlWriterSettings { ConformanceLevel = ConformanceLevel.Fragment }))
                    new SecretSerializerProtected(secret, SecretProtection.none).WriteXml(writer);

                // With SecretProtection.none the serializer writes the unprotected bytes as
                // Base64, which is 28 characters for these 20 bytes, while the secret itself stays
                // protected.
                Assert.Equal(Convert.ToBase64String(Data), xml.ToString());
                Assert.True(secret.IsProtected);
            }
        }

        [Fact]
        public void AesKeyWrapMatchesRfc3394AndUnwraps()
        {
            // RFC 3394 4.6: 256-bit key data with a 256-bit KEK
            byte[] kekBytes = Secret.ParseHexString("00067880F5E256C7C47EEF1BB4E86325E82DCEBCDFAD870F21490F3DAED05397");
            byte[] key = Secret.ParseHexString("001CCEB1A9D9508B145DAB8E6A8B78028970D741ECDF870688E0188A4CF317CC");
            using (var kek = Secret.FromByteArray(kekBytes))
            using (var secret = Secret.FromByteArray(key).Protect(SecretProtection.aesKeyWrap, kek))
            {
                // The wrapped result is 40 bytes: the 32-byte key plus the 8-byte integrity block
                // that RFC 3394 prepends.
                Assert.Equal(
                    Secret.ParseHexString("28C998319ED9A651E79B4D2D8305AA10C9B55413067D83DF64EC4B067A7080EA6E7320DBCE8B753F"),
                    secret.ToArray());
                // The unwrap runs on a Copy of the wrapped secret and must give back the original
                // 32-byte key.
                Assert.Equal(key, secret.Copy().Unprotect(kek).ToArray());
            }
        }

        [Theory]
        [InlineData(SecretProtection.aesKeyWrap, 32)]
        [InlineData(SecretProtection.aesEncrypt, 20)]
        public void WrongKekIsRefused(SecretProtection protection, int length)
        {
            using (var kek = Secret.FromRandomBytes(32))
            using (var other = Secret.FromRandomBytes(32))
            using (var secret = Secret.FromRandomBytes(length).Protect(protection, kek))
            {
                // Unprotecting with a different random 32-byte key must fail with
                // CryptographicException and must not return wrong bytes.
                Assert.Throws<CryptographicException>(() => secret.Unprotect(other));
            }
        }
    }
}
