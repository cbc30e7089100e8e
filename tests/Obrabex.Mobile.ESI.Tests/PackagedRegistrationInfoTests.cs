/*
 * Round-trips a registration package through its encoded form. It builds one from an exchange
 * mechanism, a media id, contents holding one hash, and properties, then encodes and decodes it.
 * It checks that one field from each of the four parts survives the trip.
 */
using System;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Xunit;

namespace Obrabex.Mobile.ESI.Tests
{
    public class PackagedRegistrationInfoTests
    {
        // PrepareMessage encodes what RegisterMessage later sends to the server.
        [Fact]
        public void EncodedInfoReadsBack()
        {
            var mediaId = new MediaId { MediaGuid = Guid.NewGuid(), OrganizationId = Guid.NewGuid(), ServerName = "localhost" };
            var info = new PackagedRegistrationInfo(
                new DataExchangeMechanism { Id = "dem-1", Type = DEMType.EmailBody, Configuration = new EmailBody_DEMConfiguration() },
                mediaId,
                new MediaContents { MediaLabel = "AB-181218", HashInfo = new[] { new HashInfo { Algorithm = DEMHashAlgorithms.SHA256, Value = new byte[] { 1, 2, 3 } } } },
                new MediaProperties { Description = "Figures", SecurityLabelId = "internal" });

            var read = PackagedRegistrationInfo.FromEncoded(info.ToEncoded());

            Assert.Equal(DEMType.EmailBody, read.Dem.Type);
            // MediaId is compared through ToString, so this check holds as long as both ids render
            // the same text, whatever equality the type itself defines.
            Assert.Equal(mediaId.ToString(), read.MediaId.ToString());
            Assert.Equal(new byte[] { 1, 2, 3 }, read.Contents.HashInfo[0].Value);
            Assert.Equal("internal", read.Properties.SecurityLabelId);
        }
    }
}
