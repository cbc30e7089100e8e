using System;
using System.IO;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;
using Xunit;

namespace Obrabex.Common.Crypto.Tests
{
    public class EncryptedPagedStreamTests
    {
        static byte[] makeData(int length)
        {
            var data = new byte[length];
            // A fixed seed gives the same bytes on every run, so tests that call makeData(10000)
            // work on the same data.
            new Random(5).NextBytes(data);
            return data;
        }

        static MemoryStream write(byte[] data, Secret entropy)
        {
            var ms = new MemoryStream();
            // ms is still used after this block, so disposing the encrypted stream must leave it
            // open; the dispose also ends the write before ms is rewound.
            using (var s = new EncryptedPagedStream(ms, true, SecretProtection.aesKeyWrap, entropy))
                s.Write(data, 0, data.Length);
            ms.Position = 0;
            return ms;
        }

        static byte[] readAll(Stream baseStream, Secret entropy)
        {
            using (var s = new EncryptedPagedStream(baseStream, true, SecretProtection.aesKeyWrap, entropy))
            using (var result = new MemoryStream())
            {
                s.CopyTo(result);
                return result.ToArray();
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(4090)]
        [InlineData(4096)]
        [InlineData(10000)]
        public void WrittenDataReadsBack(int length)
        {
            byte[] data = makeData(length);
            using (var entropy = Secret.FromRandomBytes(32))
            {
                var ms = write(data, entropy);
                // A zero-length input has no 64-byte start to look for; for every other length the
                // first 64 plain bytes must not appear anywhere in the stored bytes.
                if (length > 0)
                    Assert.Equal(-1, ms.ToArray().AsSpan().IndexOf(data.AsSpan(0, 64)));
                Assert.Equal(data, readAll(ms, entropy));
            }
        }

        [Fact]
        public void OverwriteInsideAPageKeepsTheRest()
        {
            byte[] data = makeData(10000);
            using (var entropy = Secret.FromRandomBytes(32))
            {
                var ms = write(data, entropy);
                using (var s = new EncryptedPagedStream(ms, true, SecretProtection.aesKeyWrap, entropy))
                {
                    // The stream is opened on existing content, and Length reports the plain
                    // length written earlier, 10000.
                    s.Initialize(CryptoStreamMode.Read, true);
                    Assert.Equal(10000, s.Length);
                    s.Seek(5000, SeekOrigin.Begin);
                    s.Write(new byte[] { 1, 2, 3 }, 0, 3);
                    // a flushed page that is not the last one still reads back plain
                    s.Flush();
                    var read = new byte[5];
                    s.Seek(5000, SeekOrigin.Begin);
                    s.Read(read, 0, 5);
                    // Bytes 5000 to 5002 are the new ones, while 5003 and 5004 still hold the
                    // original data.
                    Assert.Equal(new byte[] { 1, 2, 3, data[5003], data[5004] }, read);
                }
                // The expected array gets the same three bytes, so the full read checks that all
                // other bytes survived the dispose.
                data[5000] = 1; data[5001] = 2; data[5002] = 3;
                ms.Position = 0;
                Assert.Equal(data, readAll(ms, entropy));
            }
        }

        [Fact]
        public void ChangedPageIsRefused()
        {
            using (var entropy = Secret.FromRandomBytes(32))
            {
                var ms = write(makeData(10000), entropy);
                byte[] stored = ms.ToArray();
                // Flips one bit of the stored byte at half the stored length; reading must throw
                // rather than return changed data.
                stored[stored.Length / 2] ^= 0x40;
                Assert.Throws<CryptographicException>(() => readAll(new MemoryStream(stored), entropy));
            }
        }

        [Fact]
        public void WrongEntropyIsRefused()
        {
            using (var entropy = Secret.FromRandomBytes(32))
            using (var other = Secret.FromRandomBytes(32))
            {
                var ms = write(makeData(100), entropy);
                // write left ms at position 0, so this reads the same stored bytes with a
                // different 32-byte secret.
                Assert.Throws<CryptographicException>(() => readAll(ms, other));
            }
        }
    }
}
