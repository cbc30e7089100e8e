/*
 * Backs a developer diagnostics page. On initialization it fills in a cache folder path, the
 * user's biometric setting, whether the device reports biometrics as available for the stored mail
 * account, and the list of log files. Its commands open a chosen log file and navigate to the
 * pending-request viewer. A third command replaces the stored mail credentials with a refresh
 * token already marked as expired, then clears the encryption service's session token.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Newtonsoft.Json;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class DeveloperToolsViewModel : ObrabexInitAsyncViewModel
    {
        private readonly IDeviceServices _deviceServices;
        private readonly IMailEncryptionService _encryptionService;
        private readonly DelegateCommand _expireRefreshToken;
        private readonly DelegateCommand<string> _openLogFile;
        private readonly DelegateCommand _viewDurableRequests;

        private string _bioDeviceState;
        private string _bioUserState;
        private string _cacheLocation;

        public ObservableCollection<string> LogFiles { get; } = new ObservableCollection<string>();

        public DeveloperToolsViewModel(INavigationService navigationService, IDeviceServices deviceServices,
            IMailEncryptionService encryptionService) : base(navigationService)
        {
            _deviceServices = deviceServices;
            _encryptionService = encryptionService;
            _viewDurableRequests = new DelegateCommand(() => NavigationService.NavigateAsync("DurableRequestsPage"));
            _openLogFile = new DelegateCommand<string>(OpenLogFile);
            _expireRefreshToken = new DelegateCommand(async () => await ForceExpireTheRefreshToken());
        }

        public string BioDeviceState
        {
            get => _bioDeviceState;
            set => SetProperty(ref _bioDeviceState, value);
        }

        public string BioUserState
        {
            get => _bioUserState;
            set => SetProperty(ref _bioUserState, value);
        }

        public string CacheLocation
        {
            get => _cacheLocation;
            set => SetProperty(ref _cacheLocation, value);
        }

        public ICommand ExpireRefreshToken => _expireRefreshToken;

        public ICommand OpenLogCommand => _openLogFile;

        public ICommand ViewDurableRequests => _viewDurableRequests;

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            // Goes one level up from the documents folder into a sibling Library folder. The path
            // is only displayed and is never checked to exist.
            CacheLocation = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "..", "Library");
            // Credentials are fetched outside the try block, so a failure here ends initialization
            // before the biometric states and log list are filled.
            var credentials = await _deviceServices.Credentials.GetCredentials(CredentialType.ObrabexMail);
            BioUserState = _deviceServices.Settings.GetBioAuthEnabled().ToString();
            try
            {
                // Any exception from the availability check is caught and shown as text in
                // BioDeviceState, so the page still loads.
                var isBioAvailable = await _deviceServices.DeviceInteraction.IsBioAuthAvailable(credentials.Email, false);
                BioDeviceState = isBioAvailable.ToString();
            }
            catch (Exception e)
            {
                BioDeviceState = "Unavailable: " + e.Message;
            }
            // Log files are read last. A failure while listing them gives an empty list rather
            // than an exception.
            LogFiles.AddRange(GetLogFiles());
        }

        private void OpenLogFile(string file)
        {
            _deviceServices.DeviceInteraction.ViewLogFile(file);
        }

        private IList<string> GetLogFiles()
        {
            try
            {
                // Directory.GetFiles returns the full paths of files directly in the folder, not
                // those in subfolders.
                return Directory.GetFiles(_deviceServices.Storage.GetStorageLocation(new StorageKey(StorageType.Logs, string.Empty)));
            }
            catch (Exception)
            {
                // A missing folder or any other error simply gives no log entries.
                return new List<string>();
            }
        }

        [SuppressMessage("Functionality", "AV1753:Optional parameter defined in this async method signature.", Justification = "Prism INavigationAware implementation")]
        private async Task ForceExpireTheRefreshToken()
        {
            const string refreshToken = "$token:dev.tools@obrabex.example:1D7E12EF7EF30D6:Refresh/sdx.obrabex.example:0.0.0.0:1D7E12E451ED2D6:000189c7/Full::";
            // The expiry is set to one day before now, so the stored token is already past its
            // expiry when it is read back.
            var persistentToken = new PersistentRefreshToken(refreshToken, DateTime.Now.AddDays(-1));
            var creds = await _deviceServices.Credentials.GetCredentials(CredentialType.ObrabexMail);
            // Email and server are kept from the current credentials. Only the second field is
            // replaced, with the token serialized as JSON.
            var newCreds = new Credentials(creds.Email, JsonConvert.SerializeObject(persistentToken), creds.Server);
            _deviceServices.Credentials.SetCredentials(CredentialType.ObrabexMail, newCreds);
            // The expired token is committed before the session token is cleared. If the commit
            // throws, the session token is left in place.
            await _deviceServices.Credentials.Commit(CredentialType.ObrabexMail);
            _encryptionService.ClearSessionToken();
        }
    }
}
