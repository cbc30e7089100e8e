/*
 * Chooses which mailbox implementation serves a given mailbox type and mailbox mode. Each
 * implementation is wrapped in its own Lazy, so it is built on first request and the same instance
 * is returned afterwards. The mode setting is read on every GetMailbox call. Switching to
 * NoConnect therefore returns the hybrid instance for that type, while any connected instance
 * already built stays in its Lazy.
 */
using System;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Ews.Hybrid;
using Obrabex.Mobile.Ews.Reader;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Events;

namespace Obrabex.Mobile.Ews
{
    /// <summary>
    ///     Provides local representation of mailboxes
    /// </summary>
    public class MailboxProvider : IMailboxProvider
    {
        private readonly IDeviceServices _deviceServices;
        private readonly Lazy<IMailbox> _exchangeMailbox;
        private readonly Lazy<IMailbox> _o365HybridMailbox;
        private readonly Lazy<IMailbox> _exchangeHybridMailbox;
        private readonly ILogger _logger;
        private readonly Lazy<IMailbox> _o365Mailbox;
        private readonly Lazy<IMailbox> _readerMailbox;
        private readonly IMailboxCredentialFactory _mailboxCredentialFactory;
        private readonly IAnalyticsService _analyticsService;
        private readonly IMailboxFolderFactory _folderFactory;
        private readonly IEwsPullNotifier _pullNotifier;

        public MailboxProvider(IEventAggregator eventAggregator, IDeviceServices deviceServices,
            ILogger logger,
            IMailEncryptionService encryptionService, IGraphServiceClientFactory graphServiceClientFactory,
            IDurableRequestStore requestStore,
            IMailboxCredentialFactory mailboxCredentialFactory, IAnalyticsService analyticsService,
            IMailboxFolderFactory folderFactory,
            IEwsPullNotifier pullNotifier)
        {
            _deviceServices = deviceServices;
            _logger = logger;
            _mailboxCredentialFactory = mailboxCredentialFactory;
            _analyticsService = analyticsService;
            _folderFactory = folderFactory;
            _pullNotifier = pullNotifier;

            // Constructors run inside the Lazy factories, so credentials providers and
            // ExchangeOperations objects are created only when a mailbox of that kind is first
            // requested. With the default Lazy mode, concurrent first callers share one instance.
            _readerMailbox = new Lazy<IMailbox>(() => new ReaderMailbox(_deviceServices, eventAggregator, encryptionService, _logger));
            _exchangeMailbox = new Lazy<IMailbox>(() => new EwsMailbox(_mailboxCredentialFactory.GetCredentialsProvider(), eventAggregator, _deviceServices, _logger, new ExchangeOperations(mailboxCredentialFactory), requestStore, analyticsService, _folderFactory, _pullNotifier));
            _o365Mailbox = new Lazy<IMailbox>(() => new GraphMailbox(_mailboxCredentialFactory.GetCredentialsProvider(), eventAggregator, _deviceServices, _logger, new ExchangeOperations(mailboxCredentialFactory), graphServiceClientFactory, requestStore, analyticsService, _folderFactory, _pullNotifier));
            // Office 365 and on-premises Exchange each get their own HybridMailbox, built with
            // identical arguments, so the two no-connect mailboxes do not share in-memory state.
            _o365HybridMailbox = new Lazy<IMailbox>(() => new HybridMailbox(_mailboxCredentialFactory.GetCredentialsProvider(), eventAggregator, _deviceServices, _logger, new ExchangeOperations(mailboxCredentialFactory), requestStore, analyticsService, _folderFactory, _pullNotifier));
            _exchangeHybridMailbox = new Lazy<IMailbox>(() => new HybridMailbox(_mailboxCredentialFactory.GetCredentialsProvider(), eventAggregator, _deviceServices, _logger, new ExchangeOperations(mailboxCredentialFactory), requestStore, analyticsService, _folderFactory, _pullNotifier));
        }

        public IMailbox GetMailbox(Common.Contracts.MailboxType mailboxType)
        {
            switch (mailboxType)
            {
                case Common.Contracts.MailboxType.Reader:
                    return _readerMailbox.Value;
                case Common.Contracts.MailboxType.Office365:
                    // For example, Office365 with mode NoConnect returns the hybrid mailbox; any
                    // other mode returns the GraphMailbox.
                    if (_deviceServices.Settings.GetMailboxMode() == MailboxMode.NoConnect)
                        return _o365HybridMailbox.Value;

                    return _o365Mailbox.Value;
                case Common.Contracts.MailboxType.ExchangeOnPremOrGeneric:
                    if (_deviceServices.Settings.GetMailboxMode() == MailboxMode.NoConnect)
                        return _exchangeHybridMailbox.Value;

                    return _exchangeMailbox.Value;
                // A mailbox type not listed here yields null, so callers have to handle a missing
                // mailbox.
                default:
                    return null;
            }
        }

        public IMailbox GetActiveMailbox()
        {
            // Reads the mailbox type from settings on each call, so the result follows the current
            // setting through the same selection rules as GetMailbox.
            return GetMailbox(_deviceServices.Settings.GetMailboxType());
        }
    }
}
