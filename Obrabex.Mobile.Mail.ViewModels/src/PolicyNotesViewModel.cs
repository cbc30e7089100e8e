/*
 * Shows, one after the other, the policy notes that must be accepted before a secure message opens.
 * A note may ask a question; its answer must be given, fit the note's validation pattern, and makes the note's
 * accept string. When the page opens on a refused answer, it says so. Once the last note is accepted, the
 * accepted notes go back to the message, which tries to open again. Cancel says that the message stays closed;
 * an Accept clears what was said.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Prism.Commands;
using Prism.Navigation;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class PolicyNotesViewModel : ObrabexInitAsyncViewModel<PolicyNotesRequiredException>
    {
        private readonly IMailEncryptionService _encryptionService;
        private readonly List<string> _accepted = new List<string>();
        private PolicyNoteInfo[] _notes = new PolicyNoteInfo[0];
        private PolicyNoteInfo _current;
        private string _answer;
        private string _deniedMessage;

        public PolicyNotesViewModel(INavigationService navigationService, IDeviceServices deviceServices, ILogger logger,
            IStringLocalizer localizer, IMailEncryptionService encryptionService)
            : base(navigationService, deviceServices, logger, localizer)
        {
            _encryptionService = encryptionService;
            AcceptCommand = new DelegateCommand(async () => await Accept());
            CancelCommand = new DelegateCommand(() => DeniedMessage = Localize("The message cannot be opened without accepting its policy notes."));
        }

        public string Title => Localize("Policy notes");

        public PolicyNoteInfo Current
        {
            get => _current;
            private set
            {
                SetProperty(ref _current, value);
                RaisePropertyChanged(nameof(IsValidAnswer));
            }
        }

        public string Answer
        {
            get => _answer;
            set
            {
                SetProperty(ref _answer, value);
                RaisePropertyChanged(nameof(IsValidAnswer));
            }
        }

        public bool IsValidAnswer => Current?.IsQuestion != true
            || !string.IsNullOrWhiteSpace(Answer) && Current.IsAnswerAcceptable?.Invoke(Answer) != false;

        public string DeniedMessage
        {
            get => _deniedMessage;
            set => SetProperty(ref _deniedMessage, value);
        }

        public ICommand AcceptCommand { get; }

        public ICommand CancelCommand { get; }

        public override async Task InitializeAsync(INavigationParameters parameters)
        {
            await base.InitializeAsync(parameters);
            _notes = await _encryptionService.GetPolicyNotes(NavInfo.MediaId, NavInfo.RequiredPolicyNotes);
            Current = _notes.FirstOrDefault();
            DeniedMessage = NavInfo.InvalidAnswer ? Localize(NavInfo.Message) : null;
        }

        private async Task Accept()
        {
            if (Current == null || !IsValidAnswer)
            {
                return;
            }

            DeniedMessage = null;
            _accepted.Add(Current.GetAcceptString?.Invoke(Answer) ?? Current.Id);
            var next = _notes.SkipWhile(n => n != Current).Skip(1).FirstOrDefault();
            if (next != null)
            {
                Answer = null;
                Current = next;
                return;
            }

            await NavigationService.GoBackAsync(CreateNavBackParams(_accepted.ToArray()));
        }
    }
}
