/*
 * Lets a settings screen open one of four legal texts on a shared "LegalPage". Each command passes
 * a title and the manifest resource name of an embedded HTML file to OpenPage. All four commands
 * observe the single CanExecute flag, so they are disabled together while one navigation runs.
 */
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.ViewModels.Settings.Legal
{
    public class LegalHubViewModel : ObrabexViewModelBase
    {
        /// <summary>
        /// Each value is a manifest resource name, not a file path; LegalViewModel passes it
        /// unchanged to GetManifestResourceStream, so it must match the embedded resource name
        /// exactly.
        /// </summary>
        private const string PatentsHTMLPath = "Obrabex.Mobile.Mail.Common.Resources.Patents.html";
        private const string SoftwareHTMLPath = "Obrabex.Mobile.Mail.Common.Resources.Software.html";
        private const string UsingOurAppHTMLPath = "Obrabex.Mobile.Mail.Common.Resources.UsingOurApp.html";
        private const string DataAndPrivacyHTMLPath = "Obrabex.Mobile.Mail.Common.Resources.DataAndPrivacy.html";

        private readonly DelegateCommand _openUsingOurAppCommand;
        private readonly DelegateCommand _openDataAndPrivacyCommand;
        private readonly DelegateCommand _openPatentsCommand;
        private readonly DelegateCommand _openLicencesCommand;

        private bool _canExecute = true;

        public LegalHubViewModel(INavigationService navigationService) : base(navigationService)
        {
            _openUsingOurAppCommand = new DelegateCommand(async () => 
            {
                await OpenPage("Using Our App", UsingOurAppHTMLPath);
            }).ObservesCanExecute(() => CanExecute);
            _openDataAndPrivacyCommand = new DelegateCommand(async () => 
            {
                await OpenPage("Data and Privacy", DataAndPrivacyHTMLPath);
            }).ObservesCanExecute(() => CanExecute); ;
            _openPatentsCommand = new DelegateCommand(async () => 
            {
                await OpenPage("Patents", PatentsHTMLPath);
            }).ObservesCanExecute(() => CanExecute); ;
            _openLicencesCommand = new DelegateCommand(async () => 
            {
                await OpenPage("Licences", SoftwareHTMLPath);
            }).ObservesCanExecute(() => CanExecute); ;
        }

        private async Task OpenPage(string title, string resourcePath)
        {
            // Turning the flag off before the await stops a second tap from pushing another page
            // while this navigation is in progress; it is turned back on only after NavigateAsync
            // completes.
            CanExecute = false;
            await NavigationService.NavigateAsync("LegalPage", CreateNavigationParams(new Common.Navigation.LegalViewNagivationInfo(title, resourcePath)));
            CanExecute = true;
        }

        public ICommand OpenUsingOurApp => _openUsingOurAppCommand;

        public ICommand OpenDataAndPrivacy => _openDataAndPrivacyCommand;

        public ICommand OpenPatents => _openPatentsCommand;

        public ICommand OpenLicences => _openLicencesCommand;

        public bool CanExecute
        {
            get
            {
                return _canExecute;
            }
            set
            {
                SetProperty(ref _canExecute, value);
            }
        }
    }
}
