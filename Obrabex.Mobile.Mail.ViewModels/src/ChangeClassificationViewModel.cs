/*
 * Lets the user pick a message's security classification. InitializeAsync loads the available
 * classifications from the encryption service and preselects the one whose Id matches the Id
 * passed in the navigation info. The change command goes back to the previous page with the
 * selected classification's Id as the navigation result.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Linq;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class ChangeClassificationViewModel : ObrabexInitAsyncViewModel<ChangeClassificationNavigationInfo>
    {
        private readonly IMailEncryptionService _encService;
        /// <summary>
        /// Filled in InitializeAsync and exposed to the view through the read-only Classifications
        /// property.
        /// </summary>
        private readonly ObservableCollection<Classification> _classifications = new ObservableCollection<Classification>();
        private string _initalSelected;
        private readonly ILogger _logger;
        private Classification _selected;
        private DelegateCommand _changeCommand;

        public IEnumerable<Classification> Classifications { get => _classifications; }
        public Classification Selected { get => _selected; set => SetProperty(ref _selected, value); }
        public ICommand ChangeCommand { get => _changeCommand; }

        public ChangeClassificationViewModel(INavigationService navigationService, IMailEncryptionService encService, ILogger logger) : base(navigationService) 
        {
            _encService = encService;
            _logger = logger;

            // The lambda starts OnSelectedChanged without awaiting it, since DelegateCommand takes
            // a plain Action.
            _changeCommand = new DelegateCommand(() => {
                OnSelectedChanged(); 
            });
        }

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            await base.InitializeAsync(parameters);
            // Keeps the classification Id the caller started with, or null when no navigation info
            // was passed.
            _initalSelected = NavInfo?.Id;

            var results = await _encService.GetClassifications();

            _classifications.AddRange(results);
            // When no classification has that Id, including a null Id, Selected stays null.
            Selected = _classifications.FirstOrDefault(x => x.Id == _initalSelected);
        }

        private async Task OnSelectedChanged()
        {
            // Returns whichever classification is selected at the time of the call, whether it was
            // preselected here or set by the view's binding.
            if (Selected == null)
                return;
            await NavigationService.GoBackAsync(CreateNavBackParams(new ChangeClassificationNavigationResult(Selected.Id)));
        }
    }
}
