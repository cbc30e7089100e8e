using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;

namespace Obrabex.Mobile.Mail.Services
{
    public class OutboxSyncService : IOutboxSyncService
    {
        private readonly IMailboxProvider _mailboxProvider;
        private readonly IMailEncryptionService _encryptionService;

        /// <summary>
        /// Outbox sync service constructor
        /// </summary>
        /// <param name="mailboxProvider">Mailbox factory</param>
        /// <param name="encryptionService">Encrypts the messages that wait in the outbox</param>
        public OutboxSyncService(IMailboxProvider mailboxProvider, IMailEncryptionService encryptionService)
        {
            _mailboxProvider = mailboxProvider;
            _encryptionService = encryptionService;
        }

        /// <summary>
        /// Sends the messages that wait in the outbox of the active mailbox
        /// </summary>
        public async Task Sync()
        {
            var mailbox = _mailboxProvider.GetActiveMailbox();
            if (mailbox != null)
            {
                await mailbox.SyncOutbox(_encryptionService);
            }
        }
    }
}
