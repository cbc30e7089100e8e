/*
 * The first step of creating an Obrabex account: name, email and a password that meets the ESI
 * server's password policy. The policy is fetched when the page opens (ReloadPasswordPolicy tries
 * again after a failure); each of its constraints needs the number of matches of its pattern in
 * the password to lie between its minimum and maximum. Continue hands the details and the policy to
 * the account recovery page, which asks the security questions and registers the account.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class NewAccountDetailsViewModel : ObrabexInitAsyncViewModel
    {
        /// <summary>
        /// Resource path handed to LegalPage by PrivacyStatement.
        /// </summary>
        private const string DataAndPrivacyHTMLPath = "Obrabex.Mobile.Mail.Common.Resources.DataAndPrivacy.html";
        private readonly IEsiAccountServices _accountService;
        private EsiPasswordPolicy _policy;
        private string _firstName;
        private string _lastName;
        private string _email;
        private string _password;
        private string _confirmPassword;
        private bool _privacyRead;
        private bool _isBusy;
        private bool _loadingPasswordPolicy;
        /// <summary>
        /// True only after the latest policy load failed; each new attempt clears it first.
        /// </summary>
        private bool _passwordPolicyErrorShows;

        public NewAccountDetailsViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger,
            IStringLocalizer localizer, IEsiAccountServices accountService)
            : base(navigationService, deviceServices, logger, localizer)
        {
            _accountService = accountService;
            // SetField raises CanRegister after each form edit, and LoadPasswordPolicy raises it
            // after each load. ObservesProperty then re-checks whether Continue can run.
            Continue = new DelegateCommand(async () => await OnContinue(), () => CanRegister).ObservesProperty(() => CanRegister);
            ReloadPasswordPolicy = new DelegateCommand(async () => await LoadPasswordPolicy());
            PrivacyStatement = new DelegateCommand(async () => await NavigationService.NavigateAsync("LegalPage",
                CreateNavigationParams(new LegalViewNagivationInfo("Data and Privacy", DataAndPrivacyHTMLPath))));
        }

        /// <summary>
        /// Form fields go through SetField so the validation flags refresh. IsBusy does too,
        /// because CanRegister reads it.
        /// </summary>
        public string FirstName { get => _firstName; set => SetField(ref _firstName, value); }

        public string LastName { get => _lastName; set => SetField(ref _lastName, value); }

        public string Email { get => _email; set => SetField(ref _email, value); }

        public string Password { get => _password; set => SetField(ref _password, value); }

        public string ConfirmPassword { get => _confirmPassword; set => SetField(ref _confirmPassword, value); }

        public bool PrivacyRead { get => _privacyRead; set => SetField(ref _privacyRead, value); }

        public bool IsBusy { get => _isBusy; set => SetField(ref _isBusy, value); }

        /// <summary>
        /// Plain SetProperty here, since no check reads these two flags.
        /// </summary>
        public bool LoadingPasswordPolicy { get => _loadingPasswordPolicy; set => SetProperty(ref _loadingPasswordPolicy, value); }

        public bool PasswordPolicyErrorShows { get => _passwordPolicyErrorShows; set => SetProperty(ref _passwordPolicyErrorShows, value); }

        public bool PasswordPolicyExists => _policy != null;

        public string PasswordRule => _policy?.UserNote;

        /// <summary>
        /// An empty password shows no error. Example with one constraint of pattern "[0-9]", min 1,
        /// max 10: "abc" has 0 matches, so this is true.
        /// </summary>
        public bool PasswordNotValid => !string.IsNullOrEmpty(Password) && !IsPasswordValid();

        /// <summary>
        /// No mismatch is shown until something is typed into the confirm field.
        /// </summary>
        public bool PasswordNotMatch => !string.IsNullOrEmpty(ConfirmPassword) && ConfirmPassword != Password;

        /// <summary>
        /// Repeats the checks instead of reading PasswordNotValid and PasswordNotMatch, because
        /// those are false for empty input, which must still block registering.
        /// </summary>
        public bool CanRegister => !IsBusy && PasswordPolicyExists && PrivacyRead
            && !string.IsNullOrWhiteSpace(FirstName) && !string.IsNullOrWhiteSpace(LastName) && !string.IsNullOrWhiteSpace(Email)
            && !string.IsNullOrEmpty(Password) && IsPasswordValid() && ConfirmPassword == Password;

        public ICommand Continue { get; }

        public ICommand ReloadPasswordPolicy { get; }

        public ICommand PrivacyStatement { get; }

        /// <summary>
        /// The navigation parameters are unused; opening the page only loads the policy.
        /// </summary>
        public override Task InitializeAsync(INavigationParameters parameters) => LoadPasswordPolicy();

        private async Task LoadPasswordPolicy()
        {
            LoadingPasswordPolicy = true;
            // Cleared before each attempt, so a retry hides the earlier error while it loads.
            PasswordPolicyErrorShows = false;
            try
            {
                // GetPasswordPolicy runs on a thread-pool thread and is awaited. If it throws,
                // _policy keeps its previous value, which is null on the first load.
                _policy = await Task.Run(() => _accountService.GetPasswordPolicy());
            }
            catch (Exception e)
            {
                Logger.FailedLoadingAccountRegistrationPolicies(e);
                PasswordPolicyErrorShows = true;
            }
            finally
            {
                // _policy does not notify, so every property derived from it is raised here, after
                // both success and failure.
                LoadingPasswordPolicy = false;
                RaisePropertyChanged(nameof(PasswordPolicyExists));
                RaisePropertyChanged(nameof(PasswordRule));
                RaisePropertyChanged(nameof(CanRegister));
            }
        }

        /// <summary>
        /// Needs a loaded policy; null constraints become an empty array, and All on an empty array
        /// is true, so then any password passes. Example with pattern "[A-Z]", min 1, max 3:
        /// "AbCdEF" has 4 non-overlapping matches and fails.
        /// </summary>
        private bool IsPasswordValid() => _policy != null && (_policy.PasswordConstraints ?? new EsiPasswordConstraint[0]).All(c =>
        {
            // Regex.Matches throws on null input, hence the fallback to an empty string.
            var count = Regex.Matches(Password ?? string.Empty, c.Pattern).Count;
            return count >= c.MinCount && count <= c.MaxCount;
        });

        private async Task OnContinue()
        {
            // Keeps Continue disabled while navigating, so a double tap cannot push the recovery
            // page twice.
            IsBusy = true;
            try
            {
                // Names and email are trimmed, but the password is kept as typed, because that is
                // the string the policy checked.
                var info = new AccountRegistrationInfo { Firstname = FirstName.Trim(), Lastname = LastName.Trim(), Email = Email.Trim(), Password = Password };
                await NavigationService.NavigateAsync("ObrabexAccountRecoveryPage",
                    CreateNavigationParams(new ObrabexAccountRecoveryNavigationInfo(info, _policy)));
            }
            finally
            {
                // Reset even if navigation throws, so the form is usable again.
                IsBusy = false;
            }
        }

        // Sets a field of the form; the checks that read it are raised again.
        private void SetField<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            // SetProperty returns false when the value is unchanged, so the three checks are
            // raised only on a real change.
            if (SetProperty(ref field, value, propertyName))
            {
                RaisePropertyChanged(nameof(PasswordNotValid));
                RaisePropertyChanged(nameof(PasswordNotMatch));
                RaisePropertyChanged(nameof(CanRegister));
            }
        }
    }
}
