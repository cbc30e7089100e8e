/*
 * The device's address book: LoadContacts reads the contacts that have an e-mail address, which
 * SearchContacts then filters by name or address. The address book has no photos to give.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Xamarin.Essentials;

namespace Obrabex.Mobile.Droid.Services
{
    public class AndroidContactStore : IContactStore
    {
        private readonly ILogger _logger;

        /// <summary>
        /// Empty until LoadContacts succeeds. A failed load keeps the previous list, so searches
        /// use whatever was last loaded.
        /// </summary>
        private IList<MailRecipient> _contacts = new List<MailRecipient>();

        public AndroidContactStore(ILogger logger)
        {
            _logger = logger;
        }

        public async Task LoadContacts()
        {
            try
            {
                var contacts = await Contacts.GetAllAsync();
                // One recipient per address: a contact with two addresses gives two entries with
                // the same name, and one with none gives no entry.
                _contacts = contacts
                    .SelectMany(c => c.Emails.Select(e => new MailRecipient(e.EmailAddress, c.DisplayName)))
                    .ToList();
            }
            catch (Exception ex)
            {
                // The failure is logged as a warning and not rethrown.
                _logger.LogWarning(CommonLoggingEventCodes.LoadContactsFailed, ex, "Failed to load the device's contacts");
            }
        }

        public IEnumerable<MailRecipient> SearchContacts(string filter)
        {
            // Case-insensitive substring match on the address or the display name, with a null
            // name treated as empty. For example, the filter "EX" matches an address containing
            // "ex".
            return _contacts.Where(c => c.Address.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                || (c.DisplayName ?? string.Empty).IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        }

        public byte[] GetUserImage(string email)
        {
            return null;
        }
    }
}
