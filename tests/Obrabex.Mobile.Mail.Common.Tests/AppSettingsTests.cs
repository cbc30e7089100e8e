/*
 * Checks that AppSettings loads its SDX configuration through ResourceLoader. It also checks that
 * ResourceLoader finds pages by their full manifest resource names: the first two names give
 * content containing <html>, and a missing changelog gives null or content without it.
 */
using Obrabex.Mobile.Mail.Common.Models;
using Xunit;

namespace Obrabex.Mobile.Mail.Common.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void ReadsSdxConfigFromTheEmbeddedResource()
        {
            var settings = new AppSettings(new ResourceLoader());

            Assert.NotNull(settings.SdxConfig);
        }

        [Theory]
        [InlineData("Obrabex.Mobile.Mail.Common.Resources.Changelogs.Changelog.1.html", true)]
        [InlineData("Obrabex.Mobile.Mail.Common.Resources.DataAndPrivacy.html", true)]
        [InlineData("Obrabex.Mobile.Mail.Common.Resources.Changelogs.Changelog.2.html", false)]
        public void LoadsPagesByTheirManifestNames(string resourceName, bool exists)
        {
            var content = new ResourceLoader().LoadTextContent(resourceName);

            Assert.Equal(exists, content != null && content.Contains("<html>"));
        }
    }
}
