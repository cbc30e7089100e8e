/*
 * Builds pages and popups from the app's XAML inside HeadlessForms.Run, so they get the app's
 * theme resources. Each test then walks the logical tree with Descendants to find controls by type
 * or AutomationId, checking text, visibility or what a command does. The changelog test wires the
 * popup to a ChangelogViewModel over RecordingNavigation and FakeChangeLogs. MainPage is only
 * built after a Prism container is set, and the container is reset after that check.
 */
using System.Linq;
using Obrabex.Mobile.Mail.UI.Controls;
using Obrabex.Mobile.Mail.ViewModels;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.DryIoc;
using Prism.Events;
using Prism.Ioc;
using Xamarin.Forms;
using Xunit;

namespace Obrabex.Mobile.Mail.UI.Tests
{
    public class PageTests
    {
        [Fact]
        public void ChangelogPopup_ShowsTheLatestChangelogAndOpensTheFullOne()
        {
            HeadlessForms.Run(() =>
            {
                var navigation = new RecordingNavigation();
                var viewModel = new ChangelogViewModel(navigation, new FakeChangeLogs());
                var popup = new ChangelogPopup { BindingContext = viewModel };

                // The web view's source is read only after Initialize, so the changelog has to be
                // loaded by then.
                viewModel.Initialize(ObrabexViewModelBase.CreateNavigationParams(true));

                // Single requires exactly one NestedWebView in the popup. The cast requires its
                // source to be HTML rather than a URL.
                var text = (HtmlWebViewSource)Descendants(popup).OfType<NestedWebView>().Single().Source;
                Assert.Contains("Version 2", text.Html);

                var seeAll = Descendants(popup).OfType<Button>().Single(b => b.AutomationId == "a_OpenChangelog");
                // Executes the bound command with its bound parameter, as a tap would. The
                // recording then shows one navigation to ChangelogPage.
                seeAll.Command.Execute(seeAll.CommandParameter);
                Assert.Equal(new[] { "ChangelogPage" }, navigation.Paths);
            });
        }

        [Fact]
        public void SettingsPage_OffersAccountDeletionOnceRequestedSoItCanBeCancelled()
        {
            HeadlessForms.Run(() =>
            {
                // CanRequestDeletion is false once a deletion is requested; the popup then offers to cancel it.
                var page = new SettingsPage { BindingContext = new { CanRequestDeletion = false } };

                // The delete button has to stay visible even when no new deletion can be
                // requested.
                Assert.True(Descendants(page).OfType<Button>().Single(b => b.AutomationId == "a_DeleteAccount").IsVisible);
            });
        }

        [Fact]
        public void Pages_BuildFromTheirXamlAndCode()
        {
            HeadlessForms.Run(() =>
            {
                // Constructing each page loads its XAML; non-null Content shows the markup and
                // code-behind were built.
                Assert.NotNull(new ComposePage().Content);
                Assert.NotNull(new MessagesPage().Content);
                Assert.NotNull(new SentPackagesPage().Content);
                Assert.NotNull(new ObrabexIdentityPage().Content);
                Assert.Equal(4, new SentPackagePropertiesPage().Children.Count);

                // The container registers IEventAggregator as a singleton before MainPage is
                // constructed. It is reset afterwards so later tests start without it.
                ContainerLocator.SetContainerExtension(() =>
                {
                    var container = new DryIocContainerExtension();
                    container.RegisterSingleton(typeof(IEventAggregator), typeof(EventAggregator));
                    return container;
                });
                Assert.IsType<ContentPage>(new MainPage().Flyout);
                ContainerLocator.ResetContainer();
            });
        }

        [Fact]
        public void ConfigureMailboxPage_ShowsTextRatherThanResourceKeys()
        {
            HeadlessForms.Run(() =>
            {
                // Gathers the text of every label anywhere in the page's logical tree.
                var texts = Descendants(new ConfigureMailboxPage()).OfType<Label>().Select(l => l.Text).ToList();

                // A resource key showing up as text would mean the lookup failed.
                Assert.DoesNotContain("Info Mailbox Message", texts);
                Assert.DoesNotContain("OnlyMSAccountsMessage", texts);
                Assert.Contains("Exchange", texts);
            });
        }

        /// <summary>
        /// Depth-first and pre-order: each child is yielded before its own descendants. The root
        /// itself is never yielded.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<Element> Descendants(Element element)
        {
            foreach (var child in ((IElementController)element).LogicalChildren)
            {
                yield return child;
                foreach (var descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
