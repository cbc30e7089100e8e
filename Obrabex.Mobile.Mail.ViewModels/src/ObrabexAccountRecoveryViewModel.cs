/*
 * Collects the security questions and captcha answer for a new account, then submits the
 * registration and moves on to the activation page. InitializeAsync reads the registration info
 * and password policy from the navigation info. It keeps the stored questions that the policy
 * offers, pads the list with blank rows and fetches a captcha image. Picking a question for a row
 * takes two steps: UpdateQuestion records the row and raises SelectItem with the questions not yet
 * used, and ItemSelected later writes the chosen text into that row. The Continue command is
 * enabled only while IsFormValid holds, and onContinue copies the questions and captcha answer
 * into the registration info before calling the account service.
 */
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using System;
using Obrabex.Mobile.Common.Contracts;
using Prism.Commands;
using System.Windows.Input;
using Prism.Navigation;
using Obrabex.Mobile.Mail.Common.Navigation;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Extensions;
using System.Linq;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Xamarin.Essentials.Interfaces;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class ObrabexAccountRecoveryViewModel : ObrabexInitAsyncViewModel<ObrabexAccountRecoveryNavigationInfo>, ISelectHandler<String, string[]>
    {
        /// <summary>
        /// Sentinel for _pendingQuestionResponse meaning no row is waiting for a picked question.
        /// </summary>
        const int QUESTION_NONE = -1;

        private EsiPasswordPolicy _policy;

        private readonly IEsiAccountServices _accountService;
        private readonly IDeviceServices _deviceServices;
        private readonly IStringLocalizer _localizer;
        private readonly ILogger _logger;

        private readonly DelegateCommand _continueCommand;
        private readonly DelegateCommand _showCaptchaHintCommand;
        private readonly DelegateCommand _redownloadCaptchaCommand;

        private AccountRegistrationInfo _newUserInfo;

        private string _base64Captcha;
        private string _captchaResponse;
        private EsiCaptcha _captchaInfo;
        private string _captchaHint;
        private bool _failedDownloadingCaptcha;

        private readonly IMainThread _mainThread;

        /// <summary>
        /// Row index set by UpdateQuestion and consumed by ItemSelected, which resets it so a
        /// second selection without a new request is ignored.
        /// </summary>
        private int _pendingQuestionResponse = QUESTION_NONE;
        public event EventHandler<string[]> SelectItem;

        public ObrabexAccountRecoveryViewModel(IEsiAccountServices accountService, INavigationService navigationService,
            IDeviceServices deviceServices, IStringLocalizer localizer, ILogger logger, IMainThread mainThread) : base(navigationService)
        {
            _accountService = accountService;
            _deviceServices = deviceServices;
            _localizer = localizer;
            _logger = logger;
            _mainThread = mainThread;

            // ObservesCanExecute re-queries the command whenever IsFormValid change notifications
            // are raised, so RevalidateForm and the CaptchaResponse setter are what enable or
            // disable Continue.
            _continueCommand = new DelegateCommand(async () => { await onContinue(); })
                .ObservesCanExecute(() => IsFormValid);

            // Shows the hint from the last downloaded captcha, or clears it to null if none has
            // arrived yet.
            _showCaptchaHintCommand = new DelegateCommand(() => { CaptchaHint = _captchaInfo?.Description; });
            _redownloadCaptchaCommand = new DelegateCommand(async () => { await downloadCaptcha(); });

            QuestionModels = new ObrabexObservableCollection<SecurityQuestionModel>();
        }

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            await base.InitializeAsync(parameters);

            _newUserInfo = NavInfo.RegistrationInfo;
            _policy = NavInfo.PasswordPolicy;

            //Add the pre-defined questions
            SecurityQuestion[] questions = _newUserInfo.SecurityQuestions ?? new SecurityQuestion[0];
            foreach (SecurityQuestion question in questions)
            {
                // Stored questions are matched case-insensitively against the policy list, and
                // only matches become rows, each numbered by its position in QuestionModels.
                if (_policy.SecurityQuestions.Any(q => string.Equals(question.Question, q, StringComparison.OrdinalIgnoreCase)))
                {
                    QuestionModels.Add(new SecurityQuestionModel(this, QuestionModels.Count, question.Question, question.Answer));
                }
            }

            //Fill in rest with blanks
            for (int index = QuestionModels.Count; index < _policy.NumberOfQuestionsToAsk; index++)
            {
                // unusedQuestions is recomputed on every pass, so each blank row takes a different
                // question. For example, a policy asking for 3 with one stored match adds two
                // rows, taking the first and then the next remaining question. If the matches
                // already reach the required count, no blanks are added.
                QuestionModels.Add(new SecurityQuestionModel(this, index, unusedQuestions[0]));
            }

            await downloadCaptcha();
        }

        private async Task downloadCaptcha()
        {
            FailedDownloadingCaptcha = false;

            // The service call runs on a worker thread so the UI stays responsive while the image
            // is fetched.
            await Task.Run(() =>
            {
                try
                {
                    _logger.GettingAccountCaptcha(_newUserInfo.Email); 
                    _captchaInfo = _accountService.GetCaptcha(_newUserInfo.Email, 300, 200, true);
                    // The image is handed to the view as a Base64 string; this property is set
                    // from the worker thread.
                    Base64Captcha = Convert.ToBase64String(_captchaInfo.ImageBytes);
                }
                catch (Exception e)
                {
                    // The failure flag and the alert are marshalled back to the main thread
                    // because they drive UI.
                    _mainThread.BeginInvokeOnMainThread(() => 
                    {
                        FailedDownloadingCaptcha = true;
                        _deviceServices.Messaging.ShowOfflineAlert(_localizer, "Failed downloading captcha");
                    });

                    _logger.FailedGettingAccountCaptcha(e, _newUserInfo.Email); 
                }
            });
        }

        ///Signal that in response to the question at [rowIndex]
        ///one of the unused questions should be selected
        internal void UpdateQuestion(int rowIndex)
        {
            // The row must be stored before raising SelectItem, because the handler answers later
            // through ItemSelected.
            _pendingQuestionResponse = rowIndex;
            SelectItem(this, unusedQuestions);
        }

        public void ItemSelected(String question)
        {
            if (_pendingQuestionResponse == QUESTION_NONE)
            {
                //As a fail safe make sure we have a valid index to set the question for
                return;
            }

            if (_pendingQuestionResponse > QuestionModels.Count)
            {
                return;
            }

            // Writes the chosen text into the row that requested it, then clears the pending
            // index.
            QuestionModels[_pendingQuestionResponse].Question = question;
            _pendingQuestionResponse = QUESTION_NONE;
        }

        public void RevalidateForm()
        {
            RaisePropertyChanged(nameof(IsFormValid));
        }
        #region "Command Handlers"

        private async Task onContinue()
        {
            // Registration needs the captcha cookie, so without a downloaded captcha the same
            // offline alert as a failed download is shown and nothing is sent.
            if (_captchaInfo == null)
            {
                FailedDownloadingCaptcha = true;
                _deviceServices.Messaging.ShowOfflineAlert(_localizer, "Failed downloading captcha");
                return;
            }

            // Questions and the typed captcha answer are written into the shared registration
            // info, which is also passed on to the activation page.
            _newUserInfo.SecurityQuestions = QuestionModels.Select(q => q.toCoreModel()).ToArray();
            _newUserInfo.Captcha = new CaptchaResponse(_captchaInfo.Cookie, CaptchaResponse);

            _logger.RegisterAccount(_newUserInfo.Email);

            try
            {
                _accountService.RegisterAccount(_newUserInfo);

                //Route to activation page
                await NavigationService.NavigateAsync("ObrabexAccountActivationPage",
                                                      CreateNavigationParams(_newUserInfo));
            }
            catch (Exception e)
            {
                _logger.FailedRegisteringAccount(_newUserInfo.Email); 

                string message = _localizer.Localize("The server could not be reached. It is not possible to create an account at this time. Please try again later.");

                // Account errors may replace the generic unreachable-server text with a more
                // specific message, falling back to that text otherwise.
                if (e is AccountException)
                {
                    message = ((AccountException)e).GetUiMessageFromAccountException(message);
                }

                _deviceServices.Messaging.ShowAlert(
                    _localizer.Localize("Failed creating account"),
                     message,
                    new AlertAction(_localizer.Localize("Dismiss")));
            }
        }
        #endregion

        #region "Properties"

        public ObrabexObservableCollection<SecurityQuestionModel> QuestionModels { get; set; }
        public ICommand Continue { get { return _continueCommand; } }
        public ICommand ShowCaptchaHint { get { return _showCaptchaHintCommand; } }
        public ICommand RetryCaptcha { get { return _redownloadCaptchaCommand; } }

        /// <summary>
        /// True only when every question row has a non-empty answer and a captcha answer has been
        /// typed; an empty question list passes the first check.
        /// </summary>
        public bool IsFormValid => !QuestionModels.Any(q => string.IsNullOrEmpty(q.Answer)) &&
                                    !string.IsNullOrEmpty(CaptchaResponse);

        //Questions which are not already in use
        private string[] unusedQuestions =>
                _policy.SecurityQuestions.Except(QuestionModels.Select(q => q.Question)).ToArray();

        public string Base64Captcha { get { return _base64Captcha; } set { SetProperty(ref _base64Captcha, value); } }
        public string CaptchaHint { get { return _captchaHint; } set { SetProperty(ref _captchaHint, value); } }
        /// <summary>
        /// The setter also raises IsFormValid so the Continue command updates as the user types.
        /// </summary>
        public string CaptchaResponse
        {
            get { return _captchaResponse; }
            set { SetProperty(ref _captchaResponse, value); RaisePropertyChanged(nameof(IsFormValid)); }
        }

        public bool FailedDownloadingCaptcha { get { return _failedDownloadingCaptcha; } set { SetProperty(ref _failedDownloadingCaptcha, value); } }

        #endregion
    }
}
