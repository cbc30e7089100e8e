/*
 * Runs the app guide popup in one of two modes: a four-page onboarding tour starting at the
 * welcome page, or a single help topic for read, send or revoke. Initialize chooses the mode from
 * NavInfo, starts a stopwatch and builds the pages. The Next and Skip commands either advance
 * PagePosition or close the popup, and they open the changelog popup when the viewed changelog
 * version is still 0. Each time the onboarding page changes, and when the popup disappears, a
 * TopicDisplayed analytics event reports how long a topic was shown. Closing onboarding before the
 * last page also raises IntroductionSkipped.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Models;
using Prism.AppModel;
using Prism.Commands;
using Prism.Navigation;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class AppGuidePopupViewModel : ObrabexInitViewModel<AppGuidePopupPages>, IPageLifecycleAware
    {
        /// <summary>
        /// Written to settings as the viewed app guide version when onboarding opens.
        /// </summary>
        public const int AppGuideVersion = 1;
        readonly IAnalyticsService _analyticsService;
        readonly DelegateCommand _nextPageCommand;
        readonly DelegateCommand _skipPopupCommand;
        
        bool _isOnboardingPage;
        bool _skipVisibility;

        List<AppGuidePageModel> _pageModels;
        /// <summary>
        /// Created in Initialize; RaiseTopicDisplayedEvent and OnDisappearing both rely on it
        /// already existing.
        /// </summary>
        Stopwatch _stopwatch;

        int _pagePosition;
        public int PagePosition
        {
            get => _pagePosition;
            set
            {
                if (value != _pagePosition)
                {
                    // The event is raised for the page being left, before the new position is
                    // stored, so the duration covers the page just viewed. The position is cast
                    // straight to AppGuidePopupPages.
                    if (IsOnboardingPage)
                        RaiseTopicDisplayedEvent((AppGuidePopupPages)_pagePosition);

                    SetProperty(ref _pagePosition, value);
                    // With four pages, moving to position 3 hides Skip. Outside onboarding, Skip
                    // stays hidden.
                    SkipVisibility = _pagePosition != PageModels.Count - 1 && IsOnboardingPage;
                }
            }
        }

        public List<AppGuidePageModel> PageModels
        {
            get => _pageModels;
            set => SetProperty(ref _pageModels, value);
        }

        public bool IsOnboardingPage
        {
            get => _isOnboardingPage;
            set
            {
                SetProperty(ref _isOnboardingPage, value);
                // Resets SkipVisibility to match the mode. Initialize sets this flag before any
                // page change.
                SkipVisibility = _isOnboardingPage;
            }
        }

        public bool SkipVisibility
        {
            get => _skipVisibility;
            set => SetProperty(ref _skipVisibility, value);
        }

        public ICommand NextPageCommand => _nextPageCommand;

        public ICommand SkipPopupCommand => _skipPopupCommand;

        public AppGuidePopupViewModel(INavigationService navigationService,
                                  IDeviceServices deviceServices,
                                  ILogger logger,
                                  IStringLocalizer stringLocalizer,
                                  IAnalyticsService analyticsService) : base(navigationService, deviceServices, logger, stringLocalizer)
        {
            _analyticsService = analyticsService;
            _pageModels = new List<AppGuidePageModel>();

            // Skip always closes the popup first, then opens ChangelogPopup only when no changelog
            // version has been recorded as viewed.
            _skipPopupCommand = new DelegateCommand(async () =>
            {
                //show changelog if user hasn't seen it yet
                if (deviceServices.Settings.GetViewedChangelogVersion() == 0)
                {
                    await NavigationService.GoBackAsync();
                    await NavigationService.NavigateAsync("ChangelogPopup", CreateNavigationParams(true));
                }
                else
                {
                    await NavigationService.GoBackAsync();
                }
            });

            _nextPageCommand = new DelegateCommand(async () =>
            {
                //show changelog if this is the last page of the onboarding process
                //if user hasn't seen changelog yet
                if (IsOnboardingPage && PagePosition == PageModels.Count - 1 && deviceServices.Settings.GetViewedChangelogVersion() == 0)
                {
                    await NavigationService.GoBackAsync();
                    await NavigationService.NavigateAsync("ChangelogPopup", CreateNavigationParams(true));
                }
                else if (!IsOnboardingPage || PagePosition == PageModels.Count - 1)
                {
                    await NavigationService.GoBackAsync();
                }
                else
                {
                    PagePosition++;
                }
            });
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            // Any NavInfo other than WelcomePage means single-topic mode.
            IsOnboardingPage = NavInfo == AppGuidePopupPages.WelcomePage;

            //need to save now in case user clicks X instead of Get Started
            _stopwatch = Stopwatch.StartNew();

            // Saved at open, so it is recorded even if the tour is closed early.
            if (IsOnboardingPage)
                DeviceServices.Settings.SetViewedAppGuideVersion(AppGuideVersion);

            // Page text depends on IsOnboardingPage, so the pages must be built after it is set.
            GeneratePageModels();
        }

        void GeneratePageModels()
        {
            switch (NavInfo)
            {
                case AppGuidePopupPages.ReadPage:
                    PageModels.Add(ReadPage());
                    break;

                case AppGuidePopupPages.SendPage:
                    PageModels.Add(SendPage());
                    break;

                case AppGuidePopupPages.RevokePage:
                    PageModels.Add(RevokePage());
                    break;

                // Builds the whole tour. This branch covers WelcomePage and any value not listed
                // above.
                default:
                    PageModels.Add(WelcomePage());
                    PageModels.Add(ReadPage());
                    PageModels.Add(SendPage());
                    PageModels.Add(RevokePage());
                    break;
            }
        }

        AppGuidePageModel WelcomePage()
        {
            // The leading numbers run 0 to 3 in tour order.
            return new AppGuidePageModel(
                    0,
                    "WelcomeLogo.png",
                    Localize("Welcome to Obrabex secure mail"),
                    Localize("Send and receive encrypted emails"),
                    Localize("Get Started"),
                    NextPageCommand,
                    Localize("Check your sent items"),
                    Localize("Revoke an email that's been sent securely"));
        }

        AppGuidePageModel ReadPage()
        {
            return new AppGuidePageModel(
                    1,
                    "read.gif",
                    Localize("Read secure emails"),
                    Localize("Easily open secure emails by clicking on the open link from your default mail app."),
                    Localize(IsOnboardingPage ? "Next" : "Got it"),
                    NextPageCommand,
                    Localize("Or go full mailbox mode and have emails arrive straight into the app"));
        }

        AppGuidePageModel SendPage()
        {
            return new AppGuidePageModel(
                    2,
                    "send.gif",
                    Localize("Send secure emails"),
                    Localize("Easily send secure emails on the go, simply compose and send."),
                    Localize(IsOnboardingPage ? "Next" : "Got it"),
                    NextPageCommand,
                    Localize("Email send will be handed over to your default mail client unless you sign with an office 365 account."));
        }

        AppGuidePageModel RevokePage()
        {
            return new AppGuidePageModel(
                    3,
                    "revoke.gif",
                    Localize("Revoke a secure email"),
                    Localize("Easily revoke an email that has been sent securely."),
                    Localize("Got it"),
                    NextPageCommand);
        }

        /// <summary>
        /// Example: leaving the read page after 4200 ms during the tour sends IsIntroduction
        /// "True", HelpTopicDuration "4200" and HelpTopic "Read". The welcome page matches no case,
        /// so no event is sent for it, although the stopwatch still restarts.
        /// </summary>
        void RaiseTopicDisplayedEvent(AppGuidePopupPages displayedPage)
        {
            var eventData = new Dictionary<string, string> {
                { "IsIntroduction", IsOnboardingPage.ToString()},
                { "HelpTopicDuration", _stopwatch.ElapsedMilliseconds.ToString()}};

            switch (displayedPage)
            {
                case AppGuidePopupPages.ReadPage:
                    eventData.Add("HelpTopic", "Read");
                    _analyticsService.RaiseEvent("TopicDisplayed", eventData);
                    break;

                case AppGuidePopupPages.SendPage:
                    eventData.Add("HelpTopic", "Send");
                    _analyticsService.RaiseEvent("TopicDisplayed", eventData);
                    break;

                case AppGuidePopupPages.RevokePage:
                    eventData.Add("HelpTopic", "Revoke");
                    _analyticsService.RaiseEvent("TopicDisplayed", eventData);
                    break;
            }

            // The stopwatch restarts only during the tour. In single-topic mode, the one event
            // covers the whole time since Initialize.
            if(IsOnboardingPage)
            {
                _stopwatch.Restart();
            }
        }

        public void OnAppearing()
        {
            
        }

        /// <summary>
        /// Reports the topic on screen at close: the current page during the tour, or NavInfo for a
        /// single topic. This covers closing with X, which never moves PagePosition.
        /// </summary>
        public async void OnDisappearing()
        {
            //need to check if x is clicked instead of swiping through to the end
            RaiseTopicDisplayedEvent(IsOnboardingPage ? (AppGuidePopupPages)PagePosition : NavInfo);

            // Position 3 is the last of the four tour pages; closing on any earlier page counts as
            // skipping the introduction.
            if (IsOnboardingPage && PagePosition != 3)
            {
                await _analyticsService.RaiseEvent("IntroductionSkipped");

            }
            // Reset both stops and zeroes the stopwatch.
            _stopwatch.Reset();
        }
    }
}
