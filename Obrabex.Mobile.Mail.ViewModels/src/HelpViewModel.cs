/*
 * A Prism view model for a help screen. It offers three commands that each open the
 * "AppGuidePopup" page, passing navigation parameters built by CreateNavigationParams with the
 * read, send or revoke guide page. Arriving on this screen raises a "HelpPageOpened" analytics
 * event, except when the arrival comes from back navigation.
 */
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Models;
using Prism.Commands;
using Prism.Navigation;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class HelpViewModel : ObrabexViewModelBase, INavigatedAware
    {
        #region Private Variables

        /// <summary>
        /// Used only in OnNavigatedTo, to record openings of this screen.
        /// </summary>
        private readonly IAnalyticsService _analyticsService;

        private readonly DelegateCommand _readEmailHelpCommand;
        private readonly DelegateCommand _sendEmailHelpCommand;
        private readonly DelegateCommand _revokeEmailHelpCommand;

        #endregion

        #region Constructors

        public HelpViewModel(
            INavigationService navigationService,
            IAnalyticsService analyticsService)
            : base(navigationService)
        {
            _analyticsService = analyticsService;
            // DelegateCommand wraps a plain action, so Execute returns before the navigation
            // finishes and the awaited result is not passed back to the caller.
            _readEmailHelpCommand = new DelegateCommand(async () => 
                await NavigationService.NavigateAsync("AppGuidePopup", CreateNavigationParams(AppGuidePopupPages.ReadPage)));
            _sendEmailHelpCommand = new DelegateCommand(async () =>
                await NavigationService.NavigateAsync("AppGuidePopup", CreateNavigationParams(AppGuidePopupPages.SendPage)));
            _revokeEmailHelpCommand = new DelegateCommand(async () =>
                await NavigationService.NavigateAsync("AppGuidePopup", CreateNavigationParams(AppGuidePopupPages.RevokePage)));
        }

        #endregion

        #region Properties

        #region Commands

        /// <summary>
        /// The commands are created once in the constructor and exposed as ICommand for binding;
        /// they never change afterwards.
        /// </summary>
        public ICommand ReadEmailHelpCommand => _readEmailHelpCommand;
        public ICommand SendEmailHelpCommand => _sendEmailHelpCommand;
        public ICommand RevokeEmailHelpCommand => _revokeEmailHelpCommand;

        #endregion

        #endregion

        #region Public Methods

        /// <summary>
        /// Required by INavigatedAware; leaving the screen needs no work.
        /// </summary>
        public void OnNavigatedFrom(INavigationParameters parameters)
        {
        }

        public void OnNavigatedTo(INavigationParameters parameters)
        {
            // Going back to this screen, for example after the guide popup closes, is not counted
            // as another opening.
            if (parameters.GetNavigationMode() != NavigationMode.Back)
                _analyticsService.RaiseEvent("HelpPageOpened", null);
        }

        #endregion
    }
}
