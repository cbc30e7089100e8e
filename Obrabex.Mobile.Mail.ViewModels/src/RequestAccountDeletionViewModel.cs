/*
 * The popup that asks for the deletion of the user's account, or cancels one that was asked for
 * (the navigation info says whether a deletion can be asked for). Either request goes to the ESI
 * server, is recorded in the settings, published as AccountDeletionEvent and closes the popup.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Common.Messaging;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Events;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class RequestAccountDeletionViewModel : ObrabexInitViewModel<bool>
    {
        /// <summary>
        /// Settings key holding the outcome of the last request that succeeded: true after a
        /// deletion was requested, false after one was cancelled.
        /// </summary>
        private const string DeletionRequestedSetting = "SDX_ACC_DELETION_REQUESTED";
        private readonly IEsiAccountServices _esiAccountServices;
        private readonly IEventAggregator _eventAggregator;
        private bool _showDeletion;

        public RequestAccountDeletionViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger,
            IStringLocalizer localizer, IEsiAccountServices esiAccountServices, IEventAggregator eventAggregator)
            : base(navigationService, deviceServices, logger, localizer)
        {
            _esiAccountServices = esiAccountServices;
            _eventAggregator = eventAggregator;
            // Both commands run SetDeletion, and its flag picks the server call: true requests the
            // deletion, false cancels it.
            DeleteCommand = new DelegateCommand(async () => await SetDeletion(true));
            CancelDeleteCommand = new DelegateCommand(async () => await SetDeletion(false));
            // Closing without a choice touches neither the server nor the setting nor the event.
            CancelCommand = new DelegateCommand(async () => await NavigationService.GoBackAsync());
        }

        public bool ShowDeletion
        {
            get => _showDeletion;
            set => SetProperty(ref _showDeletion, value);
        }

        public ICommand DeleteCommand { get; }

        public ICommand CancelDeleteCommand { get; }

        public ICommand CancelCommand { get; }

        public override void Initialize(INavigationParameters parameters)
        {
            // NavInfo is filled in by the base Initialize, so that call has to come before NavInfo
            // is read.
            base.Initialize(parameters);
            // True offers the deletion request, false offers cancelling the deletion that was
            // asked for.
            ShowDeletion = NavInfo;
        }

        /// <summary>
        /// Any exception from the server call shows an offline alert and returns at once. The
        /// setting is then not written, no event is published and the popup is not closed, so the
        /// user can try again.
        /// </summary>
        private async Task SetDeletion(bool requested)
        {
            try
            {
                if (requested)
                {
                    await _esiAccountServices.RequestAccountDeletion();
                }
                else
                {
                    await _esiAccountServices.CancelAccountDeletion();
                }
            }
            catch (Exception)
            {
                DeviceServices.Messaging.ShowOfflineAlert(Localizer,
                    Localize(requested ? "Failed to request account deletion" : "Failed to cancel account deletion"));
                return;
            }

            // The setting is awaited before the event is published, so a subscriber that reads the
            // setting on the event already finds the new value.
            await DeviceServices.Settings.SetValueAsBool(DeletionRequestedSetting, requested);
            _eventAggregator.GetEvent<AccountDeletionEvent>().Publish(requested);
            await NavigationService.GoBackAsync();
        }
    }
}
