/*
 * Shows and edits the properties of one sent package: classification, subject, status and an
 * optional valid-from/valid-until range. InitializeAsync takes the list item passed in navigation
 * as both the first data source and the object kept in sync, then resolves the classification by
 * name. Each edit goes to ISentPackageService, and the package it returns is passed to Update.
 * Update copies its values into this view model and the list item, publishes
 * SentPackageChangeEvent and records an analytics event. Classification changes take two steps:
 * the ChangeClassification command raises SelectItem with the visible classifications, and the
 * choice comes back through ISelectHandler.ItemSelected.
 */
namespace Obrabex.Mobile.Mail.ViewModels.TabbedViewModels
{
    using System;
    using System.Linq;
    using System.Threading.Tasks;
    using Obrabex.Mobile.Common;
    using Obrabex.Mobile.Common.Contracts;
    using Obrabex.Mobile.Common.Models;
    using Obrabex.Mobile.Mail.Common;
    using Obrabex.Mobile.Mail.Common.Contracts;
    using Obrabex.Mobile.Mail.Common.Extensions;
    using Obrabex.Mobile.Mail.Common.Messaging;
    using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
    using Prism.Commands;
    using Prism.Events;
    using Prism.Navigation;
    using Xamarin.Essentials.Interfaces;

    public class PropertiesTabViewModel : ObrabexInitAsyncViewModel<SentPackageListItemViewModel>, ISelectHandler<Classification, SelectClassificationEventArgs>
    {
        /// <summary>
        /// Raised by OnChangeClassification with the visible classifications to choose from.
        /// </summary>
        public event EventHandler<SelectClassificationEventArgs> SelectItem;

        private string _classificationName;
        private DateTime _registeredAt;
        private DateTime? _updatedAt;
        private PackageStatus _status;
        private Classification _classification;
        private readonly IDeviceServices _deviceServices;
        private readonly ISentPackageService _sentPackageService;
        private readonly IEventAggregator _eventAggregator;
        private readonly IMailEncryptionService _encryptionService;
        private readonly IStringLocalizer _localizer;
        private readonly ILogger _logger;
        private readonly DelegateCommand _changeClassification;
        private readonly DelegateCommand _validRangeChanged;
        private readonly DelegateCommand _subjectChanged;
        /// <summary>
        /// List item this tab mirrors. It must be set by InitializeAsync before any edit handler
        /// runs, since each one reads _source.MediaId.
        /// </summary>
        private SentPackageListItemViewModel _source;
        private DateTime _validFrom;
        private DateTime _validUntil;
        private bool _validFromEnabled;
        private bool _validUntilEnabled;
        private string _subject;
        private readonly IAnalyticsService _analyticsService;
        private readonly IMainThread _mainThread;
        private string _mediaLabel;

        public PropertiesTabViewModel(
            IDeviceServices deviceServices,
            ISentPackageService sentPackageService,
            IEventAggregator eventAggregator,
            IMailEncryptionService encryptionServices,
            IStringLocalizer localizer,
            ILogger logger,
            IAnalyticsService analyticsService,
            IMainThread mainThread)
        {
            _deviceServices = deviceServices;
            _sentPackageService = sentPackageService;
            _eventAggregator = eventAggregator;
            _encryptionService = encryptionServices;
            _localizer = localizer;
            _logger = logger;
            _analyticsService = analyticsService;
            _mainThread = mainThread;
            _changeClassification = new DelegateCommand(OnChangeClassification);
            _validRangeChanged = new DelegateCommand(OnValidRangeChanged);
            _subjectChanged = new DelegateCommand(OnSubjectChanged);
            // Range defaults until a package supplies one: from now until one day later, both in
            // local time.
            _validUntil = DateTime.Now.AddDays(1);
            _validFrom = DateTime.Now;
        }

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            await base.InitializeAsync(parameters);

            // Assigned before Update, which writes into _source.
            _source = NavInfo;

            // NavInfo itself serves as the package for the first fill.
            await Update(NavInfo, true);

            var classifications = await _encryptionService.GetClassifications();

            // Matches the stored name against the full list from the service, including
            // classifications that GetClassifications would filter out.
            Classification = classifications.GetClassificationByNameOrDefault(_classificationName);
        }

        /// <summary>
        /// Exceptions from an async void method cannot be awaited by the command, so every failure
        /// is logged and shown as an alert here.
        /// </summary>
        private async void OnChangeClassification()
        {
            try
            {
                var classifications = await GetClassifications();

                SelectItem?.Invoke(this, new SelectClassificationEventArgs(classifications));
            }
            catch (Exception ex)
            {
                _logger.FailedChangingMessageClassification(ex);

                _deviceServices.Messaging.ShowAlert(
                _localizer.Localize("Failed changing classification"),
                                    _localizer.Localize("The classification for this message cannot currently be changed. Please try again."),
                new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        void ISelectHandler<Classification, SelectClassificationEventArgs>.ItemSelected(Classification newClassification)
        {
            // Posts the update to the main thread and returns at once. Errors are handled inside
            // UpdateClassification.
            _mainThread.BeginInvokeOnMainThread(async () => await UpdateClassification(newClassification));
        }

        private async Task UpdateClassification(Classification newClassification)
        {
            try
            {
                // The current range is resent along with the classification, with each end sent as
                // null when its switch is off.
                var validFromUtc = ValidFromEnabled ? (DateTime?)_validFrom.ToUniversalTime() : null;
                var validUntilUtc = ValidUntilEnabled ? (DateTime?)_validUntil.ToUniversalTime() : null;
                var updatedPackage = await _sentPackageService.UpdatePackageProperties(
                    _source.MediaId,
                    new PackageProperties
                    {
                        ClassificationName = newClassification.Name,
                        ClassificationId = newClassification.Id,
                        ValidFromUtc = validFromUtc,
                        ValidUntilUtc = validUntilUtc,
                    });

                await Update(updatedPackage);

                // Set only after the service accepts the change, so a failure leaves the old
                // classification shown.
                Classification = newClassification;
            }
            catch (Exception ex)
            {
                _logger.FailedToChangePackageClassification(ex, _source.MediaId, Classification, newClassification);

                _mainThread.BeginInvokeOnMainThread(() =>
                {
                    _deviceServices.Messaging.ShowAlert(
                    _localizer.Localize("Failed to change classification"),
                    _localizer.Localize("The package's classification could not be changed. Please check your internet connection and try again"),
                    new AlertAction(_localizer.Localize("Dismiss")));
                });
            }
        }

        private async Task PackageStatusChanged(PackageStatus newStatus)
        {
            try
            {
                // The view model's status is not changed until the service returns the updated
                // package.
                var packageStatusChange = await _sentPackageService.SetPackageStatus(
                    _source.MediaId,
                    newStatus);
                await Update(packageStatusChange);
            }
            catch (Exception e)
            {
                _logger.FailedToChangePackageStatus(e, _source.MediaId);

                // The Status setter never stored the new value, so raising Status again makes
                // bound controls read back the old _status.
                RaisePropertyChanged(nameof(Status));

                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Error"), _localizer.Localize("Failed to change the package's status. please check your internet connection and try again"), new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        private async void OnValidRangeChanged()
        {
            try
            {
                // Keeps the end after the start: from 10:00 with until 09:30 (or 10:00) becomes
                // until 10:01. The field is written directly, without a change notification.
                if (ValidUntil <= ValidFrom)
                {
                    _validUntil = ValidFrom.AddMinutes(1);
                }

                // Local picker values are converted to UTC before sending.
                var validFromUtc = ValidFromEnabled ? (DateTime?)_validFrom.ToUniversalTime() : null;
                var validUntilUtc = ValidUntilEnabled ? (DateTime?)_validUntil.ToUniversalTime() : null;
                var updatedPackage = await _sentPackageService.UpdatePackageProperties(
                    _source.MediaId,
                    new PackageProperties { ValidFromUtc = validFromUtc, ValidUntilUtc = validUntilUtc, });
                await Update(updatedPackage);
            }
            catch (Exception e)
            {
                _logger.FailedUpdatingPackageValidRange(e, _source.MediaId);

                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Error"), _localizer.Localize("Failed to change the package's valid from range. please check your internet connection and try again"), new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        private async void OnSubjectChanged()
        {
            try
            {
                var validFromUtc = ValidFromEnabled ? (DateTime?)_validFrom.ToUniversalTime() : null;
                var validUntilUtc = ValidUntilEnabled ? (DateTime?)_validUntil.ToUniversalTime() : null;
                // Sends the edited _subject. The Subject setter only stores text, so nothing
                // reaches the service until the SubjectChanged command runs.
                var updatedPackage = await _sentPackageService.UpdatePackageProperties(
                    _source.MediaId,
                    new PackageProperties
                    {
                        Subject = _subject,
                        ValidFromUtc = validFromUtc,
                        ValidUntilUtc = validUntilUtc,
                    });

                await Update(updatedPackage);
            }
            catch (Exception e)
            {
                _logger.FailedToChangePackageSubject(e, _source.MediaId);

                _deviceServices.Messaging.ShowAlert(_localizer.Localize("Error"), _localizer.Localize("Failed to change the package's subject. please check your internet connection and try again"), new AlertAction(_localizer.Localize("Dismiss")));
            }
        }

        /// <summary>
        /// Copies the service's view of the package into both this view model and _source. Backing
        /// fields are written directly, with manual notifications, where a setter would have side
        /// effects. Setting Status would call the service again, and setting ValidFromEnabled or
        /// ValidUntilEnabled would run OnValidRangeChanged.
        /// </summary>
        private async Task Update(ISentPackage package, bool initialLoad = false)
        {
            RegisteredAtUtc = package.RegisteredAtUtc;
            UpdatedAtUtc = package.LastUpdatedUtc;
            _source.LastUpdatedUtc = UpdatedAtUtc;

            RaisePropertyChanged(nameof(UpdatedAtUtc));

            _subject = package.Properties.Subject;
            _source.Subject = Subject;

            RaisePropertyChanged(nameof(Subject));

            _status = package.Status;
            _source.Status = Status;

            RaisePropertyChanged(nameof(Status));

            _classificationName = package.Properties.ClassificationName;
            _source.ClassificationName = _classificationName;
            _source.ClassificationId = package.Properties.ClassificationId;

            RaisePropertyChanged(nameof(ClassificationName));

            // When the package has no end, the current local value is kept so the picker still has
            // a date. The enabled flag records whether the package has that end.
            ValidUntil = package.Properties.ValidUntilUtc?.ToLocalTime() ?? _validUntil;
            _validUntilEnabled = package.Properties.ValidUntilUtc != null;
            RaisePropertyChanged(nameof(ValidUntilEnabled));

            ValidFrom = package.Properties.ValidFromUtc?.ToLocalTime() ?? _validFrom;
            _validFromEnabled = package.Properties.ValidFromUtc != null;
            RaisePropertyChanged(nameof(ValidFromEnabled));

            // _source keeps the raw UTC values, including null.
            _source.ValidUntilUtc = package.Properties.ValidUntilUtc;
            _source.ValidFromUtc = package.Properties.ValidFromUtc;

            MediaLabel = package.MediaLabel;

            // Publishes the same list item instance, so subscribers see the values just written to
            // it.
            _eventAggregator.GetEvent<SentPackageChangeEvent>().Publish(_source);

            // Only edits are counted, because the initial fill passes initialLoad true.
            if (!initialLoad)
            {
                await _analyticsService.RaiseEvent("SentPackageUpdated", new System.Collections.Generic.Dictionary<string, string> { { "SentPackageUpdate", "Properties" } });
            }
        }

        private async Task<System.Collections.Generic.IEnumerable<Classification>> GetClassifications()
        {
            var classifications = await _encryptionService.GetClassifications();

            // Hidden classifications are left out of the choices offered to the user.
            return classifications.Where(c => c.IsVisible);
        }

        public string MediaLabel
        {
            get => _mediaLabel;
            set => SetProperty(ref _mediaLabel, value);
        }

        public Classification Classification
        {
            get => _classification;
            set
            {
                SetProperty(ref _classification, value);
                RaisePropertyChanged(nameof(ClassificationName));
            }
        }

        /// <summary>
        /// Derived from the resolved Classification rather than _classificationName, so it is null
        /// while Classification is null.
        /// </summary>
        public string ClassificationName => Classification?.Name;

        public DateTime RegisteredAtUtc
        {
            get => _registeredAt;
            set => SetProperty(ref _registeredAt, value);
        }

        public DateTime? UpdatedAtUtc
        {
            get => _updatedAt;
            set => SetProperty(ref _updatedAt, value);
        }

        /// <summary>
        /// Setting Status does not store the value. A different value is sent to the service by
        /// PackageStatusChanged, and _status changes only when the returned package goes through
        /// Update. The call is not awaited, so the setter returns before the request completes.
        /// </summary>
        public PackageStatus Status
        {
            get => _status;
            set
            {
                if (value.Equals(_status))
                {
                    return;
                }

                PackageStatusChanged(value);
            }
        }

        public DateTime ValidFrom
        {
            get => _validFrom;
            set
            {
                if (DateTime.Compare(_validFrom, value).Equals(0))
                {
                    return;
                }

                SetProperty(ref _validFrom, value);
            }
        }

        public DateTime ValidUntil
        {
            get => _validUntil;
            set
            {
                if (DateTime.Compare(_validUntil, value).Equals(0))
                {
                    return;
                }

                SetProperty(ref _validUntil, value);
            }
        }

        public bool ValidUntilEnabled
        {
            get => _validUntilEnabled;
            // Toggling the switch stores the flag and then sends the whole range through
            // OnValidRangeChanged. SetProperty runs that callback only when the value actually
            // changes.
            set => SetProperty(ref _validUntilEnabled, value, OnValidRangeChanged);
        }

        public bool ValidFromEnabled
        {
            get => _validFromEnabled;
            set => SetProperty(ref _validFromEnabled, value, OnValidRangeChanged);
        }

        public string Subject
        {
            get => _subject;
            set => SetProperty(ref _subject, value);
        }

        /// <summary>
        /// Used for edits to the dates, because the ValidFrom and ValidUntil setters send nothing
        /// to the service themselves.
        /// </summary>
        public System.Windows.Input.ICommand ValidRangeChanged => _validRangeChanged;

        public System.Windows.Input.ICommand ChangeClassification => _changeClassification;

        public System.Windows.Input.ICommand SubjectChanged => _subjectChanged;
    }
}
