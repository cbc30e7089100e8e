using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Services.TestServices;
using Prism.Events;
using Prism.Navigation;
using Xamarin.Essentials.Implementation;
using Xunit;

namespace Obrabex.Mobile.Mail.ViewModels.Tests
{
    /// <summary>The sent packages list over the app's test package service.</summary>
    public class SentPackagesTests
    {
        private readonly TestDevice _device = new TestDevice().SignedIn();

        [Fact]
        public async Task The_list_shows_the_sent_packages_and_revokes_one()
        {
            var service = new TestSentPackageService(_device);
            var list = new SentPackagesViewModel(service, new TestNavigation(), _device, new EventAggregator(), new TestLogger(),
                new TestLocalizer(), new TestAnalytics(), new MainThreadImplementation());

            list.OnNavigatedTo(new NavigationParameters());
            await TestWait.Until(() => list.CanSearch);

            Assert.True(list.HasItems);
            Assert.Equal(20, list.Items.Count);

            var package = list.Items[0];
            await list.RevokePackage(package.MediaId);

            Assert.Equal(PackageStatus.Revoked, package.Status);
        }
    }
}
