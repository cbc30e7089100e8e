/*
 * Tests for the sent-packages list and the package properties page, both driven over
 * TestSentPackageService. The view models start their loading without awaiting it, so each test
 * polls with TestWait for a property that flips when that work is done. The second test passes the
 * list item itself as the navigation parameter, so changes made through the access list and the
 * access requests appear on that same item.
 */
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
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

            // Empty parameters make this a plain forward navigation, which starts the load.
            list.OnNavigatedTo(new NavigationParameters());
            // CanSearch turning true is the signal that the load has finished.
            await TestWait.Until(() => list.CanSearch);

            Assert.True(list.HasItems);
            // 20 is the number of packages the test service yields for this load.
            Assert.Equal(20, list.Items.Count);

            var package = list.Items[0];
            // Revoking changes Status on the same item instance that the list holds.
            await list.RevokePackage(package.MediaId);

            Assert.Equal(PackageStatus.Revoked, package.Status);
        }

        [Fact]
        public async Task The_access_list_shows_the_recipients_and_takes_added_and_approved_ones()
        {
            var service = new TestSentPackageService(_device);
            var package = new SentPackageListItemViewModel((await service.GetSentPackages(0, 20)).First());
            // The expected recipients, in order, captured before any change.
            var recipients = package.Recipients.Select(r => r.Address).ToList();
            var properties = new SentPackagePropertiesViewModel(new TestNavigation(), service, _device, new TestEncryptionServices(_device),
                new EventAggregator(), new TestLocalizer(), new TestLogger(), new TestAnalytics(), new MainThreadImplementation());

            await properties.InitializeAsync(ObrabexViewModelBase.CreateNavigationParams(package));
            var accessList = properties.AccessListViewModel;
            Assert.Equal(recipients, accessList.Recipients.Select(r => r.Address));

            // The command is not awaited, so the test waits until the item's recipient count grows
            // by one.
            accessList.NewRecipient = "added@sample.example";
            accessList.AddRecipientCommand.Execute(null);
            // The address is appended last because the sequence comparisons below check order.
            recipients.Add("added@sample.example");
            await TestWait.Until(() => package.Recipients.Length == recipients.Count);

            var requests = properties.AccessRequestListViewModel;
            await TestWait.Until(() => requests.HasAccessRequest);
            requests.SelectedItem = requests.AccessRequests[0];
            recipients.Add(requests.SelectedItem.EmailAddress);
            // AsBack marks the parameters as a back navigation, as if returning from a response
            // page with Approve. That is what makes the request list apply the approval to the
            // selected request.
            requests.OnNavigatedTo(TestNavigation.AsBack(ObrabexViewModelBase.CreateNavBackParams(AccessRequestResponse.Approve)));
            await TestWait.Until(() => package.Recipients.Length == recipients.Count);

            Assert.Equal(recipients, package.Recipients.Select(r => r.Address));
            // The access list must show the same recipients, in the same order, as the package
            // item.
            Assert.Equal(recipients, accessList.Recipients.Select(r => r.Address));
        }
    }
}
