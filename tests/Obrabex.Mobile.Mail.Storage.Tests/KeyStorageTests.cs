/*
 * Tests the SQL key storage. A package key saved with an expiry time is returned only before that
 * time, and its bytes do not appear as plain base64 in keys.db. Adding again under the same id
 * replaces the entry, and deleting removes it.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;
using Xunit;

namespace Obrabex.Mobile.Mail.Storage.Tests
{
    public class KeyStorageTests : TempFolderTest
    {
        /// <summary>
        /// Known ASCII key bytes, so the database file can be searched for them.
        /// </summary>
        static readonly byte[] Key = Encoding.ASCII.GetBytes("package-key-0123456789");

        [Fact]
        public async Task PackageKeyIsKeptEncryptedUntilItExpires()
        {
            var storage = new SQLKeyStorage(Folder, new TestCrypto(), new TestLogger());
            storage.AddPackageKey(new CachedPackageKey("p1", "Secret", Key, DateTime.UtcNow.AddHours(1), new byte[] { 5 }));
            // p2 expired a minute ago, so it is not returned below.
            storage.AddPackageKey(new CachedPackageKey("p2", "Secret", Key, DateTime.UtcNow.AddMinutes(-1), new byte[] { 5 }));

            var kept = await storage.GetPackageKey("p1");
            Assert.Equal(Key, kept.Key);
            Assert.Equal("Secret", kept.ClassificationDisplayName);
            Assert.Equal(new byte[] { 5 }, kept.AccessInfo);
            Assert.Null(await storage.GetPackageKey("p2"));
            // The database file, read as ASCII, holds no base64 copy of the key.
            Assert.DoesNotContain(Convert.ToBase64String(Key), Encoding.ASCII.GetString(File.ReadAllBytes(Path.Combine(Folder, "keys.db"))));

            // Adding p1 again with a past expiry replaces the valid entry, so p1 is no longer
            // returned.
            storage.AddPackageKey(new CachedPackageKey("p1", "Secret", Key, DateTime.UtcNow.AddSeconds(-1), null));
            Assert.Null(await storage.GetPackageKey("p1"));

            // A valid p2 is added first, so the null below comes from the delete and not from
            // expiry.
            storage.AddPackageKey(new CachedPackageKey("p2", "Secret", Key, DateTime.UtcNow.AddHours(1), null));
            storage.DeletePackageKey("p2");
            Assert.Null(await storage.GetPackageKey("p2"));
        }
    }
}
