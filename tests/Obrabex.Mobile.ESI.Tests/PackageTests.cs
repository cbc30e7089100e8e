/*
 * Seals a mail message into a container under a fresh AES-256-CBC packed key and reads it back
 * through ContainerAccessor, all without a server. The checks cover the media id, the body, the
 * recipients, the attachments, and failure under another key. A last test shows KeyManager hands
 * out keys that stay usable after the caller disposes its own key and after an earlier handed-out
 * key is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Obrabex.Common.Crypto;
using Obrabex.Mobile.Common.Models;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Container;
using Xunit;

namespace Obrabex.Mobile.ESI.Tests
{
    public class PackageTests
    {
        static readonly byte[] Report = Encoding.UTF8.GetBytes("Quarterly figures");
        /// <summary>
        /// 5000 bytes of i * 7 cut to a byte, e.g. i = 37 gives 259, stored as 3.
        /// </summary>
        static readonly byte[] Photo = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
        /// <summary>
        /// One media id for the whole class; seal writes it into the container and the header read
        /// must give it back.
        /// </summary>
        static readonly MediaId Id = new MediaId { MediaGuid = Guid.NewGuid(), OrganizationId = Guid.NewGuid(), ServerName = "localhost" };

        // Seals a message as PrepareMessage does: the message's container, the media id, and a
        // KeyManager over the unpacked package key.
        static byte[] seal(Secret packedKey)
        {
            var message = new MailMessage
            {
                Sender = new MailRecipient("ann@example.com", "Ann"),
                To = new[] { new MailRecipient("bob@example.com", "Bob") },
                Cc = new[] { new MailRecipient("cat@example.com", "Cat") },
                Subject = "Figures",
                MessageBody = new MessageBody("See attached.", "<p>See attached.</p>")
            };
            message.Attachments.Add(new ByteArrayAttachment(null, "report.txt", Report.Length, Report));
            // The second attachment reuses the name "report.txt", which the accessor later reports
            // as "report-1.txt".
            message.Attachments.Add(new ByteArrayAttachment(null, "report.txt", Photo.Length, Photo));

            var container = message.ToContainer(new MobileInfoProvider(), true);
            container.SDXParameters = Id.ToSDXParameters();
            // Sealing uses the unpacked key, while open is given the packed form through
            // MediaAccessInfo.
            container.KeyRetrieval = new KeyManager(EncryptionKeyHelper.UnpackKey(packedKey));
            container.MediaLabel = "AB-181218";
            using (var ms = new MemoryStream())
            {
                // The bytes written here are the whole package that both the header read and open
                // work from.
                container.Write(null, ms, ContainerWriteOptions.HeaderOnly);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Wraps the package bytes as a received attachment, with the packed key as the access
        /// info.
        /// </summary>
        static ContainerAccessor open(byte[] package, Secret packedKey) =>
            new ContainerAccessor(new ByteArrayAttachment(null, "Email-AB-181218.switch", package.Length, package), new MediaAccessInfo { Key = packedKey });

        static Secret newKey() => EncryptionKeyHelper.GeneratePackedKey(EncryptionAlgorithm.Aes256Cbc);

        [Fact]
        public async Task SealedMessageOpensWithItsKey()
        {
            var key = newKey();
            var package = seal(key);

            // DecryptMessage reads the media id from the header before it has a key.
            var header = ContainerFactory.Create();
            header.Read(new MemoryStream(package), ContainerReadOptions.HeaderOnly);
            // The two ids are compared through their string form.
            Assert.Equal(Id.ToString(), header.ReadMediaId().ToString());

            var accessor = open(package, key);
            using (var body = await accessor.GetMessageBody())
            {
                Assert.Equal("See attached.", body.PlainTextView.Content.Trim());
                Assert.Equal("<p>See attached.</p>", body.HtmlView.Content.Trim());
                Assert.Equal(new[] { "cat@example.com" }, body.Cc.Select(x => x.Address));
            }
            // Only the To recipients come back here; Cat, the Cc recipient, appears in the message
            // body's Cc instead.
            Assert.Equal(new[] { "Bob" }, (await accessor.GetRecipientsAsync()).Select(x => x.DisplayName));

            // A second file of the same name is stored under a numbered name.
            var files = (await accessor.GetAttachments()).ToList();
            Assert.Equal(new[] { "report.txt", "report-1.txt" }, files.Select(x => x.Name));
            using (var photo = await accessor.GetNodeStreamAsync(files[1].NodeId))
            {
                // The node stream is cast to MemoryStream to compare its bytes with the original
                // photo.
                Assert.Equal(Photo, ((MemoryStream)photo).ToArray());
            }
        }

        [Fact]
        public async Task PackageDoesNotOpenWithAnotherKey()
        {
            var accessor = open(seal(newKey()), newKey());

            // Only that opening fails is checked, not which exception is thrown.
            await Assert.ThrowsAnyAsync<Exception>(() => accessor.GetMessageBody());
        }

        [Fact]
        public void KeyManagerGivesACopyOfTheKeyItWasGiven()
        {
            var bytes = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            KeyManager manager;
            // The caller's key is disposed right after the manager is built, so the manager must
            // hold its own copy.
            using (var key = Secret.FromByteArray(bytes, SecretProtection.None))
            {
                manager = new KeyManager(key);
            }

            // The container disposes every key it is handed.
            manager.GetHeaderKey(null, KeyOperation.Encrypt, EncryptionAlgorithmId.Aes256CBC, null).Dispose();
            using (var dataKey = manager.GetDataKey(null, KeyOperation.Decrypt, EncryptionAlgorithmId.Aes256CBC, null))
            {
                // The data key still unprotects to the original 1 to 32 bytes.
                Assert.Equal(bytes, dataKey.Copy().Unprotect().ToArray());
            }
        }
    }
}
