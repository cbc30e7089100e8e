/*
 * Serves two fixed test mailboxes: a full one at index 0 and a read-only one at index 1. It picks
 * between them by the mailbox type in device settings, or by the type passed in. Signing out sets
 * the active slot to null in a copy of the array. After that, GetMailboxes leaves the mailbox out,
 * but the Get methods still index the array directly and can return null.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;

using Prism.Events;

using System.Linq;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestMailboxProvider : IMailboxProvider
    {
        private IMailbox[] _mailboxes;
        private readonly IDeviceServices _deviceServices;

        public TestMailboxProvider(IEventAggregator eventAggregator, IDeviceServices deviceServices)
        {
            _deviceServices = deviceServices;
            // Array positions matter: every method maps ReadOnly to index 1 and any other type to
            // index 0.
            _mailboxes = new IMailbox[2] { new TestMailbox(eventAggregator, deviceServices), new TestReaderMailbox() };
        }

        public IMailbox GetActiveMailbox()
        {
            if (_deviceServices.Settings.GetMailboxType() == MailboxType.ReadOnly)
            {
                return _mailboxes[1];
            }

            return _mailboxes[0];
        }

        public IMailbox GetMailbox(MailboxType type)
        {
            if (type == MailboxType.ReadOnly)
            {
                return _mailboxes[1];
            }

            return _mailboxes[0];
        }

        public Task<System.Collections.Generic.IEnumerable<IMailbox>> GetMailboxes()
        {
            return Task.FromResult<System.Collections.Generic.IEnumerable<IMailbox>>(_mailboxes.Where(m => m != null).ToArray());
        }

        public void SignOutActiveMailbox()
        {
            // Clearing a slot lasts for the life of this instance, because nothing refills it.
            var mailboxes = (IMailbox[])_mailboxes.Clone();
            mailboxes[_deviceServices.Settings.GetMailboxType() == MailboxType.ReadOnly ? 1 : 0] = null;
            _mailboxes = mailboxes;
        }

        public Task ValidateMailboxCredentials(Credentials credentials)
        {
            return Task.CompletedTask;
        }

        public Task ValidateMailboxCredentials(string oauthToken)
        {
            return Task.CompletedTask;
        }
    }
}
