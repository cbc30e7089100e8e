/*
 * Shows a single access request passed in by navigation and sends the sender's decision back to
 * the previous page.
 */
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class AccessRequestViewModel : ObrabexInitViewModel<AccessRequestListItemViewModel>
    {
        AccessRequestListItemViewModel _accessRequest;

        DelegateCommand _approveCommand;
        DelegateCommand _denyCommand;

        public AccessRequestViewModel(INavigationService navigationService) : base(navigationService)
        {
            // Approve and Deny both navigate back, putting an AccessRequestResponse into the
            // back-navigation parameters. The calling page reads that value and acts on it;
            // nothing is sent from this page.
            _approveCommand = new DelegateCommand(() => NavigationService.GoBackAsync(CreateNavBackParams<AccessRequestResponse>(AccessRequestResponse.Approve)));
            _denyCommand = new DelegateCommand(() => NavigationService.GoBackAsync(CreateNavBackParams<AccessRequestResponse>(AccessRequestResponse.Deny)));
        }

        public ICommand ApproveCommand => _approveCommand;

        public ICommand DenyCommand => _denyCommand;

        public AccessRequestListItemViewModel AccessRequest
        {
            get => _accessRequest;
            set => SetProperty(ref _accessRequest, value);
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);

            // NavInfo is filled by base.Initialize, so AccessRequest is null until navigation has
            // initialized this view model.
            AccessRequest = NavInfo;
        }
    }
}
