/*
 * The recipients of one address field of the compose page (To, Cc or Bcc) and the contact
 * suggestions for what is being typed in it. Typing resets a delayed dispatcher; while the page is
 * on show (StartDispatcher) it then searches the mailbox's contacts for the typed text on the main
 * thread, at most once per change, and merges the matches into Suggestions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.ViewModels.BaseViewModels;
using Obrabex.Mobile.Mail.ViewModels.Models;
using Xamarin.Essentials.Interfaces;

namespace Obrabex.Mobile.Mail.ViewModels
{
    public class RecipientCollectionViewModel : ObrabexViewModelBase
    {
        private readonly IMailbox _mailbox;
        private readonly DelayedDispatcher _dispatcher;
        private string _searchText;
        private string _searchedText;
        private bool _hasIncompleteEntry;

        public RecipientCollectionViewModel(IMailbox mailbox, ILogger logger, IDeviceServices deviceServices, IMainThread mainThread)
            : base(null, deviceServices, logger, null)
        {
            _mailbox = mailbox;
            _dispatcher = new DelayedDispatcher(mainThread, SearchContacts, TimeSpan.FromMilliseconds(300));
        }

        public ObrabexObservableCollection<MailRecipient> Recipients { get; } = new ObrabexObservableCollection<MailRecipient>();

        public SuggestionCollection Suggestions { get; } = new SuggestionCollection();

        public string SearchText
        {
            get => _searchText;
            set
            {
                SetProperty(ref _searchText, value);
                _dispatcher.Reset();
            }
        }

        public bool HasIncompleteEntry
        {
            get => _hasIncompleteEntry;
            set => SetProperty(ref _hasIncompleteEntry, value);
        }

        public void StartDispatcher() => _dispatcher.Start();

        public void StopDispatcher() => _dispatcher.Stop();

        public void AddRangeDistinct(IEnumerable<MailRecipient> recipients)
        {
            Recipients.AddRange(recipients.Distinct().Where(r => !Recipients.Contains(r)).ToList());
        }

        private async void SearchContacts()
        {
            var text = SearchText;
            if (text == _searchedText)
            {
                return;
            }

            _searchedText = text;
            try
            {
                Suggestions.Merge(string.IsNullOrWhiteSpace(text)
                    ? Enumerable.Empty<MailRecipient>()
                    : await _mailbox.SearchContacts(text));
            }
            catch (Exception e)
            {
                Logger.LogWarning(CommonLoggingEventCodes.LoadContactsFailed, e, "Failed searching contacts.");
            }
        }
    }
}
