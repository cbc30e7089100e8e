/*
 * Shows why an encrypted package could not be opened and lets the recipient ask the sender for
 * access. Initialize copies the package id, message, extra error text and the request-allowed flag
 * from the navigation info. The RequestAccess command then reads the stored Outlook credentials,
 * sends the request with a localized note, records an analytics event and sets RequestSent.
 * IsRequesting stays true while a request runs, and the command is disabled for that time. On
 * failure, the alert chosen depends on AllowRequestAccess, which an AccessPackageException can
 * change.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Navigation;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class AccessDeniedViewModel : ObrabexInitViewModel<AccessDeniedNavigationInfo>
    {
        string _message;
        string _errorInfo;
        bool _requestSent;
        bool _allowRequestAccess;
        /// <summary>
        /// Set from NavInfo in Initialize, and used both for the request and in every log entry
        /// about it.
        /// </summary>
        string _mediaId;
        readonly ILogger _logger;
        readonly ISentPackageService _packageService;
        readonly IStringLocalizer _localizer;
        readonly DelegateCommand _requestAccess;
        readonly IDeviceServices _deviceServices;
        readonly IAnalyticsService _analyticsService;

        public AccessDeniedViewModel(
            ISentPackageService packageService
            , IDeviceServices deviceServices
            , IStringLocalizer localizer
            , ILogger logger
            , IAnalyticsService analyticsService)
        {
            _logger = logger;
            _packageService = packageService;
            _localizer = localizer;
            _deviceServices = deviceServices;
            _analyticsService = analyticsService;

            // ObservesProperty re-checks CanExecute whenever IsRequesting changes, so a second tap
            // cannot start a second request until the first has finished.
            _requestAccess = new DelegateCommand(requestAccess, () => !IsRequesting).ObservesProperty(() => IsRequesting);
        }

        bool _isRequesting;
        public bool IsRequesting
        {
            get => _isRequesting;
            set => SetProperty(ref _isRequesting, value);
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);

            // NavInfo is available only after base.Initialize has run, so this call must stay
            // first.
            _mediaId = NavInfo.MediaId;

            Message = NavInfo.Message;
            ErrorInfo = NavInfo.AdditionalInfo;
            AllowRequestAccess = NavInfo.AllowRequestAccess;
        }

        public string Message
        {
            get => _message;
            set => SetProperty(ref _message, value);
        }

        public string ErrorInfo
        {
            get => _errorInfo;
            set => SetProperty(ref _errorInfo, value);
        }

        public bool RequestSent
        {
            get => _requestSent;
            set => SetProperty(ref _requestSent, value);
        }

        public bool AllowRequestAccess
        {
            get => _allowRequestAccess;
            set => SetProperty(ref _allowRequestAccess, value);
        }

        public ICommand RequestAccess => _requestAccess;

        /// <summary>
        /// Because this is async void, no caller can catch its exceptions, so every failure has to
        /// be handled inside this method.
        /// </summary>
        async void requestAccess()
        {
            try
            {
                IsRequesting = true;

                _logger.LogInformation(CoreLoggingEventCodes.RequestingPackageAccess, "Requesting access to package. PackageId: [{0}].", _mediaId);

                var creds = await _deviceServices.Credentials.GetCredentials(CredentialType.OutlookCredentials);

                // The note the sender sees is the user's email address followed by the localized
                // sentence.
                await _packageService.RequestAccess(_mediaId, creds.Email + _localizer.Localize(" has requested access to this package from the Obrabex Mail mobile app."));

                await _analyticsService.RaiseEvent("SentPackageAction", new Dictionary<string, string> {
                    { "SentPackageAccessRequest", "Created" }
                });

                RequestSent = true;
            }
            catch (Exception ex)
            {
                _logger.LogError(CoreLoggingEventCodes.FailedRequestingPackageAccess, ex, "Failed to request access to package. PackageId: [{0}]", _mediaId);

                // Only an AccessPackageException says whether more requests are allowed. Any other
                // exception leaves AllowRequestAccess as it was, so the user gets the retry
                // message.
                if (ex is AccessPackageException apEx)
                    AllowRequestAccess = apEx.CanRequestAccess;

                // If requesting is still allowed, the user is told to try again later; otherwise
                // the "Too Many Requests" alert is shown.
                if (AllowRequestAccess)
                    _deviceServices.Messaging.ShowAlert(_localizer.Localize("Request Failed"), _localizer.Localize("The access request failed to send. Please try again later."), new AlertAction(_localizer.Localize("OK")));
                else
                    _deviceServices.Messaging.ShowAlert(_localizer.Localize("Too Many Requests"), _localizer.Localize("You have exceeded the maximum allowed requests to this email and may not request again."), new AlertAction(_localizer.Localize("OK")));
            }
            finally
            {
                // Cleared on success and on failure alike, which re-enables the command through
                // ObservesProperty.
                IsRequesting = false;
            }
        }
    }
}
