/*
 * Manages the access list of one sent package. It loads the package's recipients into an
 * observable collection, lets the user add an address or remove an entry, and pushes each change
 * to the package service. Every change builds the complete new recipient array and sends it with
 * the package's existing validity dates. Only after that call returns does it update the package
 * and the shown list and raise an analytics event. The view model also handles context actions for
 * each recipient row, supporting removal only.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.Commands;
using Prism.Navigation;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.ViewModels.TabbedViewModels
{
    public class AccessListTabViewModel : ObrabexInitViewModel<SentPackageListItemViewModel>, IContextActionHandler<MailRecipientListItemViewModel>
    {
        /// <summary>
        /// The package received through navigation. Initialize sets it, and the other members
        /// dereference it without a check.
        /// </summary>
        private SentPackageListItemViewModel _package;
        private readonly DelegateCommand _addRecipientCommand;
        private Regex _emailRegex = new Regex(@"^[-'\w\._%&={}+#]+@[\w\.-]+\.[\w-]{2,}$");
        private string _newRecipient;
        private IStringLocalizer _localizer;
        private IDeviceServices _deviceServices;
        private ISentPackageService _packageService;
        private ILogger _logger;
        private readonly DelegateCommand _refreshCommand;
        private readonly IAnalyticsService _analyticsService;

        public AccessListTabViewModel(IDeviceServices deviceServices, ISentPackageService packageService,
            IStringLocalizer localizer, ILogger logger, IAnalyticsService analyticsService)
        {
            _localizer = localizer;
            _deviceServices = deviceServices;
            _packageService = packageService;
            _logger = logger;
            _analyticsService = analyticsService;

            Recipients = new ObrabexObservableCollection<MailRecipientListItemViewModel>();

            _addRecipientCommand = new DelegateCommand(async () => await AddRecipient(), CanAddRecipient)
                .ObservesProperty(() => NewRecipient);

            _refreshCommand = new DelegateCommand(Refresh);
        }

        private async Task AddRecipient()
        {
            try
            {
                // Any failure is logged with the package's MediaId and shown as an alert;
                // NewRecipient keeps the typed text, so the user can retry.
                await AddRecipient(new MailRecipient(NewRecipient));
            }
            catch (Exception e)
            {
                _logger.FailedToUpdateRecipients(e, _package.MediaId);
                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Failed adding recipient"), _localizer.Localize("There was an error when trying to update package recipients. Please try again."), new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        public override void Initialize(INavigationParameters parameters)
        {
            base.Initialize(parameters);
            _package = NavInfo;

            // Each row is given this instance, which acts as the row's context-action handler.
            Recipients.AddRange(_package?.Properties.Recipients.Select((r) => new MailRecipientListItemViewModel(this, r)));
        }

        public async Task RemoveItem(MailRecipientListItemViewModel item)
        {
            try
            {
                if (!_deviceServices.Settings.HasInternetConnectivity())
                {
                    _deviceServices.Messaging.ShowOfflineAlert(_localizer, "Failed removing recipient");
                    return;
                }

                // Except builds the list without the chosen row; nothing changes locally until
                // UpdateRecipients succeeds.
                var newRecipients = Recipients.Except(new[] { item }).ToArray();
                await UpdateRecipients(newRecipients);
            }
            catch (Exception e)
            {
                _logger.FailedToUpdateRecipients(e, _package.MediaId);
                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Failed removing recipient"), _localizer.Localize("There was an error when trying to update package recipients. Please try again."), new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        /// <summary>
        /// The access list supports only removal, so these interface members throw.
        /// </summary>
        public Task MoveItem(MailRecipientListItemViewModel item) => throw new NotSupportedException();

        public async Task MarkItem(MailRecipientListItemViewModel item, bool isRead) => throw new NotSupportedException();

        public Task RetryItem(MailRecipientListItemViewModel item) => throw new NotSupportedException();

        /// <summary>
        /// Rebuilds every row from the package's properties, discarding the current row objects.
        /// </summary>
        private void Refresh() => Recipients.ReplaceWith(_package.Properties.Recipients.Select(r => new MailRecipientListItemViewModel(this, r)));

        private async Task AddRecipient(MailRecipient newRecipient)
        {
            // An address already in the list is ignored silently, with no service call and no
            // alert.
            if (!Recipients.Any(r => r.Address == newRecipient.Address))
            {
                // Copies the current rows and appends the new one. With 2 rows, the array has 3
                // slots and the new recipient goes at index 2.
                var newRecipients = new MailRecipientListItemViewModel[Recipients.Count + 1];
                for (int i = 0; i < Recipients.Count; i++)
                {
                    newRecipients[i] = Recipients[i];
                }
                newRecipients[Recipients.Count] = new MailRecipientListItemViewModel(this, newRecipient);

                await UpdateRecipients(newRecipients);

                // Cleared only after a successful update, which also disables the add command
                // through CanAddRecipient.
                if (!string.IsNullOrEmpty(NewRecipient))
                {
                    NewRecipient = string.Empty;
                }
            }
        }

        /// <summary>
        /// The remote update runs before any local change, so if it throws, the package and the
        /// shown list keep their previous recipients. The validity dates are resent unchanged
        /// alongside the new list.
        /// </summary>
        private async Task UpdateRecipients(MailRecipientListItemViewModel[] newRecipients)
        {
            _deviceServices.Settings.ThrowIfOffline();
            var coreRecipients = newRecipients.Select(r => r.ToCoreModel()).ToArray();
            await _packageService.UpdatePackageProperties(_package.MediaId, new PackageProperties
            {
                Recipients = coreRecipients,
                ValidFromUtc = _package.ValidFromUtc,
                ValidUntilUtc = _package.ValidUntilUtc
            });
            _package.Recipients = coreRecipients;
            Recipients.ReplaceWith(newRecipients);
            await _analyticsService.RaiseEvent("SentPackageUpdated", new System.Collections.Generic.Dictionary<string, string> { { "SentPackageUpdate", "Access List" } } );
        }

        public ObrabexObservableCollection<MailRecipientListItemViewModel> Recipients { get; }

        /// <summary>
        /// Allows adding only for a non-empty entry that matches the address pattern. The check is
        /// re-run on each NewRecipient change.
        /// </summary>
        private bool CanAddRecipient()
        {
            if (string.IsNullOrEmpty(NewRecipient))
            {
                return false;
            }

            return _emailRegex.IsMatch(NewRecipient);
        }

        public string NewRecipient
        {
            get => _newRecipient;
            set => SetProperty(ref _newRecipient, value);
        }

        public System.Windows.Input.ICommand AddRecipientCommand => _addRecipientCommand;
        public System.Windows.Input.ICommand RefreshCommand => _refreshCommand;
    }
}
