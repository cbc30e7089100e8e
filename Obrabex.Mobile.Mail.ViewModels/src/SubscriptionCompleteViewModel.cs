/*
 * Backs the screen shown after a subscription completes; its one command makes an absolute
 * navigation to the main page, which replaces the navigation stack rather than pushing onto it.
 */
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public sealed class SubscriptionCompleteViewModel : ObrabexViewModelBase
    {
        private readonly DelegateCommand _inboxCommand;

        public SubscriptionCompleteViewModel(INavigationService navigationService)
        {
            _inboxCommand = new DelegateCommand(async () => await navigationService.NavigateAsync("/MainPage"));
        }

        public ICommand BackToInboxCommand => _inboxCommand;
    }
}
