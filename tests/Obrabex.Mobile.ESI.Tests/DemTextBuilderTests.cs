using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Xunit;

namespace Obrabex.Mobile.ESI.Tests
{
    public class DemTextBuilderTests
    {
        static readonly byte[] Package = Encoding.ASCII.GetBytes("sealed package bytes");

        // The DEM text is the mail that carries the package: its subject, plain and HTML text from
        // the policy's templates, and the extra Bcc addresses.
        [Theory]
        // the package hash comes from the registered contents; no file is read
        [InlineData(null, true, false, "")]
        // a Bcc archive outside the vendor's domain hashes its storage id in front of the package
        [InlineData("archive@customer.example", true, true, "STORAGEID:archive@customer.example:")]
        // no SHA1 among the contents: the stored package is hashed
        [InlineData(null, false, true, "")]
        public void DemTextIsExpanded(string bcc, bool contentsHashed, bool stored, string hashPrefix)
        {
            var storage = new TestStorage();
            var key = new StorageKey(StorageType.Temp, "package");
            if (stored)
            {
                using (var fs = storage.Open(key, StorageOpenFlags.Create))
                    fs.Write(Package, 0, Package.Length);
            }
            var contents = new MediaContents { MediaLabel = "AB-181218" };
            if (contentsHashed)
                contents.HashInfo = new[] { new HashInfo { Algorithm = DEMHashAlgorithms.SHA1, Value = SHA1.HashData(Package) } };
            var demText = new DEMText
            {
                SubjectTemplate = "Secure: [[DESCRIPTION]]",
                Text = "[[FROM.DISPLAYNAME]] sent [[LABEL]] ([[SHA1GUID]])",
                TextHtml = "<b>[[DESCRIPTION]]</b>",
                AddBcc = bcc
            };

            var result = new DemTextBuilder(storage).GetDemText(key, new MediaId { MediaGuid = Guid.NewGuid() }, demText,
                new UserAccountInfo { DisplayName = "Ann Lee" }, new MediaProperties { Description = "Q&A" }, contents);

            var sha1Guid = DEMText.ToSHA1Guid(SHA1.HashData(Encoding.ASCII.GetBytes(hashPrefix).Concat(Package).ToArray()));
            Assert.Equal("Secure: Q&A", result.Subject);
            Assert.Equal($"Ann Lee sent AB-181218 ({sha1Guid})", result.PlainTextMessage);
            Assert.Equal("<b>Q&amp;A</b>", result.HtmlMessage);
            Assert.Equal(bcc == null ? new string[0] : new[] { bcc }, result.GetAdditionalBcc());
        }
    }
}
