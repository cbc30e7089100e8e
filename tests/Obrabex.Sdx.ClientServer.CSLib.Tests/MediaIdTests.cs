/*
 * Tests MediaId's text forms. The canonical form is the GUID, then ":" and an organization GUID if
 * present, then "@" and a server name if present; parsing and ToString must return that text
 * unchanged. Two other link spellings (uppercase undashed GUIDs joined by "_", and a leading space
 * with "|") must parse into the same canonical text. Text whose GUID part does not parse must
 * throw FormatException.
 */
using System;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Xunit;

namespace Obrabex.Sdx.ClientServer.CSLib.Tests
{
    public class MediaIdTests
    {
        const string Guid1 = "0f8fad5b-d9cb-469f-a165-70867728950e";
        const string Org = "7c9e6679-7425-40de-944b-e07fc1f90ae7";

        [Theory]
        [InlineData(Guid1, null, null)]
        [InlineData(Guid1 + ":" + Org, Org, null)]
        [InlineData(Guid1 + "@esi.example.org", null, "esi.example.org")]
        [InlineData(Guid1 + ":" + Org + "@esi.example.org", Org, "esi.example.org")]
        public void TextFormRoundTrips(string text, string org, string server)
        {
            var id = new MediaId(text);

            Assert.Equal(Guid.Parse(Guid1), id.MediaGuid);
            Assert.Equal(org == null ? (Guid?)null : Guid.Parse(org), id.OrganizationId);
            Assert.Equal(server, id.ServerName);
            // ToString must return the input exactly for each of the four combinations of
            // organization and server.
            Assert.Equal(text, id.ToString());
        }

        [Theory]
        [InlineData("0F8FAD5BD9CB469FA16570867728950E_7C9E6679742540DE944BE07FC1F90AE7@esi.example.org")]
        [InlineData(" 0f8fad5b-d9cb-469f-a165-70867728950e|7c9e6679-7425-40de-944b-e07fc1f90ae7@esi.example.org")]
        public void ReadsTheOtherFormsOfLinks(string text)
        {
            // Both spellings normalize to lowercase, dashed GUIDs joined by ":", followed by the
            // server.
            Assert.Equal(Guid1 + ":" + Org + "@esi.example.org", new MediaId(text).ToString());
        }

        [Fact]
        public void RejectsTextThatIsNoMediaId()
        {
            Assert.Throws<FormatException>(() => new MediaId("not-a-guid@esi.example.org"));
        }
    }
}
