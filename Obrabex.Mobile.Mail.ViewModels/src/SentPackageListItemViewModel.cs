/*
 * One row of the sent packages list, and the package that the package properties tabs edit: it
 * holds the package's details as bindable properties, Properties gives them back as one set, and
 * Update copies in a package as the server returned it. Revoke and Activate hand the media id to
 * the handlers that the list sets.
 */
using System;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Contracts;
using Prism.Commands;

namespace Obrabex.Mobile.Mail.ViewModels
{
    /// <summary>
    /// Because the item is itself an ISentPackage, it can be handed wherever a package is expected,
    /// including to Update or to the constructor of another item.
    /// </summary>
    public class SentPackageListItemViewModel : ObrabexViewModelBase, ISentPackage
    {
        private string _mediaLabel;
        private DateTime? _lastAccessedUtc;
        private DateTime? _lastUpdatedUtc;
        private PackageStatus _status;
        private string _subject;
        private MailRecipient[] _recipients;
        private DateTime? _validFromUtc;
        private DateTime? _validUntilUtc;
        private string _classificationId;
        private string _classificationName;
        private bool _containsAccessRequests;
        private bool _isSelected;

        public SentPackageListItemViewModel(ISentPackage package)
        {
            // MediaId and RegisteredAtUtc have no setters and are set only here. Update copies
            // just the changeable details, so a refreshed item keeps its identity.
            MediaId = package.MediaId;
            RegisteredAtUtc = package.RegisteredAtUtc;
            Update(package);
            // The handler properties are read when a command runs, not when it is built, so the
            // list can set them after construction.
            Revoke = new DelegateCommand(async () => await RevokeHandler.RevokePackage(MediaId));
            Activate = new DelegateCommand(async () => await ActivateHandler.ActivatePackage(MediaId));
        }

        public Guid MediaId { get; }

        public DateTime RegisteredAtUtc { get; }

        public string MediaLabel { get => _mediaLabel; set => SetProperty(ref _mediaLabel, value); }

        public DateTime? LastAccessedUtc { get => _lastAccessedUtc; set => SetProperty(ref _lastAccessedUtc, value); }

        public DateTime? LastUpdatedUtc { get => _lastUpdatedUtc; set => SetProperty(ref _lastUpdatedUtc, value); }

        public PackageStatus Status
        {
            get => _status;
            set
            {
                SetProperty(ref _status, value);
                // Self returns this same instance, so bindings to Self would not re-evaluate on
                // their own; this notification makes them refresh when the status changes. It is
                // raised on every set, even when the value is unchanged.
                RaisePropertyChanged(nameof(Self));
            }
        }

        public bool ContainsAccessRequests
        {
            get => _containsAccessRequests;
            set
            {
                SetProperty(ref _containsAccessRequests, value);
                // Same as for Status: bindings that take the whole item through Self are refreshed
                // when this flag changes.
                RaisePropertyChanged(nameof(Self));
            }
        }

        public string Subject { get => _subject; set => SetProperty(ref _subject, value); }

        public MailRecipient[] Recipients { get => _recipients; set => SetProperty(ref _recipients, value); }

        public DateTime? ValidFromUtc { get => _validFromUtc; set => SetProperty(ref _validFromUtc, value); }

        public DateTime? ValidUntilUtc { get => _validUntilUtc; set => SetProperty(ref _validUntilUtc, value); }

        public string ClassificationId { get => _classificationId; set => SetProperty(ref _classificationId, value); }

        public string ClassificationName { get => _classificationName; set => SetProperty(ref _classificationName, value); }

        /// <summary>
        /// A new PackageProperties is built from the current values on each read, so a copy taken
        /// earlier does not follow later edits to the item.
        /// </summary>
        public PackageProperties Properties => new PackageProperties
        {
            Subject = Subject,
            Recipients = Recipients,
            ValidFromUtc = ValidFromUtc,
            ValidUntilUtc = ValidUntilUtc,
            ClassificationId = ClassificationId,
            ClassificationName = ClassificationName
        };

        public bool IsSelected { get => _isSelected; set => SetProperty(ref _isSelected, value); }

        public SentPackageListItemViewModel Self => this;

        public IPackageStatusHandler RevokeHandler { get; set; }

        public IPackageStatusHandler ActivateHandler { get; set; }

        public ICommand Revoke { get; }

        public ICommand Activate { get; }

        /// <summary>
        /// When the incoming package has no Properties, the six detail fields are all set to null
        /// rather than kept. IsSelected and the two handlers are left as they are.
        /// </summary>
        public void Update(ISentPackage package)
        {
            MediaLabel = package.MediaLabel;
            LastAccessedUtc = package.LastAccessedUtc;
            LastUpdatedUtc = package.LastUpdatedUtc;
            // Set through the property rather than the field so that the Self notification also
            // fires.
            Status = package.Status;
            ContainsAccessRequests = package.ContainsAccessRequests;
            Subject = package.Properties?.Subject;
            Recipients = package.Properties?.Recipients;
            ValidFromUtc = package.Properties?.ValidFromUtc;
            ValidUntilUtc = package.Properties?.ValidUntilUtc;
            ClassificationId = package.Properties?.ClassificationId;
            ClassificationName = package.Properties?.ClassificationName;
        }
    }
}
