/*
 * Receives app-links navigation info and keeps it in _parameters, alongside the injected
 * navigation and mail encryption services.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class AppLinksViewModel : ObrabexInitViewModel<AppLinksNavigationInfo>
    {
        AppLinksNavigationInfo _parameters;
        readonly INavigationService _navigation;
        readonly IMailEncryptionService _readerLinksServices;
        /// <summary>
        /// The navigation service is kept in its own field instead of being passed to the base
        /// constructor.
        /// </summary>
        public AppLinksViewModel(
            INavigationService navigationService,
            IMailEncryptionService readerLinksServices)
        {
            _navigation = navigationService;
            _readerLinksServices = readerLinksServices;
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            // Holds the NavInfo filled by base.Initialize, so it stays null until navigation has
            // initialized this view model.
            _parameters = NavInfo;
        }
    }
}
