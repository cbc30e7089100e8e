// Stand-in for Xamarin.Essentials Contacts (the Android build of Xamarin.Essentials): the device's address
// book, read from its contacts provider. The stand-in device's address book is empty.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public class ContactEmail
    {
        public ContactEmail(string emailAddress)
        {
            EmailAddress = emailAddress;
        }

        public string EmailAddress { get; }
    }

    public class Contact
    {
        public Contact(string displayName, List<ContactEmail> emails)
        {
            DisplayName = displayName;
            Emails = emails;
        }

        public string DisplayName { get; }

        public List<ContactEmail> Emails { get; }
    }

    public static class Contacts
    {
        public static Task<IEnumerable<Contact>> GetAllAsync() => Task.FromResult(Enumerable.Empty<Contact>());
    }
}
