using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using EwsStore;
using Microsoft.Exchange.WebServices.Data;
using MimeKit;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Ews;
using Obrabex.Mobile.Ews.Exchange;
using Obrabex.Mobile.Mail.Common;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Extensions;
using Obrabex.Mobile.Mail.Services.DurableRequests;
using Obrabex.Mobile.Mail.Services.TestServices;
using Obrabex.Mobile.Mail.Storage;
using Obrabex.Mobile.Mail.Storage.Services;
using Akavache;
using Plugin.InAppBilling;
using Prism.Events;
using Xunit;

// The storage part keeps its mailbox cache and outbox in statics: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obrabex.Mobile.Mail.Services.Tests
{
    /// <summary>
    /// An Exchange account in the EWS stand-in's store and the app's services over it, joined as the Android
    /// head registers them. One account and one device cache serve every test of the run (the cache is static).
    /// </summary>
    internal class EwsRig : IMailboxProvider
    {
        /// <summary>
        /// Address, password and server are used both to create the account and to fill the rig's
        /// credentials, so they must match.
        /// </summary>
        public const string Address = "pat@h010.example";
        public const string Password = "secret";
        public const string Server = "mail.h010.localhost";
        /// <summary>
        /// The folder is static, so every rig in the run shares it, and the run's files all sit
        /// under this one folder.
        /// </summary>
        private static readonly string CacheFolder = Path.Combine(Path.GetTempPath(), "obx-services-" + Guid.NewGuid().ToString("N"));

        static EwsRig()
        {
            // The stand-in's store lives in the run's folder too, so one delete at the end clears the run.
            Environment.SetEnvironmentVariable(MailStore.DirectoryVariable, Path.Combine(CacheFolder, "ews"));
            // The account is created once per run; tests therefore use unique subjects or folder
            // names instead of expecting an empty mailbox.
            MailStore.CreateAccount(Server, Address, Password);
            // Cleanup runs at process exit, not per test, because the cache and the account
            // outlive any single rig.
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                try
                {
                    Directory.Delete(CacheFolder, true);
                }
                catch (IOException)
                {
                    // a file still being closed: the temp folder is cleared by the system later
                }
            };
        }

        /// <summary>
        /// The password defaults to the account's own; passing another makes the rig's server calls
        /// fail, as the retry test needs.
        /// </summary>
        public EwsRig(string password = Password)
        {
            Device.Settings.SetMailboxType(MailboxType.Exchange);
            Device.Credentials.SetCredentials(CredentialType.Exchange, new Credentials(Address, password, Server));
            // Every rig's device cache uses the same "device" folder, so cached mailbox data is
            // shared across rigs in the run.
            Device.Cache = new TestDeviceCache(Logger, Path.Combine(CacheFolder, "device"));

            var billing = new InAppBillingImplementation();
            Analytics = new AnalyticsService(Endpoint, Device,
                new SubscriptionService(billing, new SalesforceConnectorService(billing), Device, Logger, Events), new TestAccountServices());
            Operations = new ExchangeOperations(new MailboxCredentialProviderFactory(Device, Logger));
            // Each rig's request store gets its own GUID-named folder, so requests queued in one
            // test never show up in another.
            RequestStore = new DurableRequestStore(new TestBlobCacheFactory(Path.Combine(CacheFolder, "requests-" + Guid.NewGuid().ToString("N"))), 1);
            // The mailbox and the queue processor get the same Operations and RequestStore, so
            // requests queued through the mailbox are the ones Queue processes.
            Mailbox = new EwsMailbox(new EwsCredentialProvider(Device, Logger), Events, Device, Logger, Operations, RequestStore, Analytics,
                new MailboxFolderFactory(Events, Device, Logger, Operations, RequestStore, Analytics), new EwsPullNotifier(Operations, Logger));
            // The move callback handler gets this rig as its mailbox provider, and through it the
            // rig's own mailbox.
            Queue = new DurableRequestQueueProcessor(RequestStore, new DurableRequestProcessorFactory(Operations), Device.Settings,
                new IDurableRequestCallbackHandler[]
                {
                    new DeleteCallbackHandler(Analytics),
                    new MarkAsCallbackHandler(Analytics),
                    new MoveCallbackHandler(RequestStore, this, Device.Cache, Events, Analytics)
                },
                Logger, Analytics);
        }

        /// <summary>
        /// These initializers run before the constructor body, which already uses Device, Logger,
        /// Events and Endpoint.
        /// </summary>
        public TestDevice Device { get; } = new TestDevice();
        public TestLogger Logger { get; } = new TestLogger();
        public EventAggregator Events { get; } = new EventAggregator();
        public TestAnalytics Endpoint { get; } = new TestAnalytics();
        public AnalyticsService Analytics { get; }
        public ExchangeOperations Operations { get; }
        public DurableRequestStore RequestStore { get; }
        public EwsMailbox Mailbox { get; }
        public DurableRequestQueueProcessor Queue { get; }

        /// <summary>
        /// Both provider methods return the one mailbox, whatever type is asked for.
        /// </summary>
        public IMailbox GetActiveMailbox() => Mailbox;

        public IMailbox GetMailbox(MailboxType mailboxType) => Mailbox;

        /// <summary>
        /// Sends a plain-text message from a fixed sender to the account and returns the id the
        /// store gives it, which tests use as an item id in requests.
        /// </summary>
        public static string Deliver(string subject)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("Sam", "sam@h010.example"));
            message.To.Add(new MailboxAddress("Pat", Address));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = "Hello" };
            return MailStore.Deliver(Server, Address, message);
        }

        /// <summary>The subjects of the mail in a folder of the store.</summary>
        public async Task<string[]> Subjects(FolderId folderId)
        {
            // A FolderId made from a well-known name has no UniqueId, so it is first looked up
            // with GetFolder; one made from an id string is used as it is. At most 100 items are
            // read.
            var found = await Operations.FindItems(folderId.UniqueId ?? (await Operations.GetFolder(folderId)).Id.UniqueId, null, new ItemView(100));
            // Items that are not email messages are dropped.
            return found.Items.OfType<EmailMessage>().Select(x => x.Subject).ToArray();
        }
    }

    internal class TestDeviceCache : DeviceCache
    {
        /// <summary>
        /// Roots the device cache in the given folder and encrypts it with the rig's AES crypto.
        /// </summary>
        public TestDeviceCache(ILogger logger, string folder) : base(logger, new TestCrypto(), null, () => folder)
        {
        }
    }

    internal class TestBlobCacheFactory : IBlobCacheFactory
    {
        private readonly string _folder;

        public TestBlobCacheFactory(string folder) => _folder = folder;

        /// <summary>
        /// Each call returns a new JSON file cache over the same folder, so all of them see the
        /// same stored requests.
        /// </summary>
        public IBlobCache GetCache() => new JsonFileBlobCache(_folder);

        /// <summary>
        /// Does nothing: the folder is left as it is.
        /// </summary>
        public void ResetCache()
        {
        }
    }

    /// <summary>Device crypto that really encrypts (AES with a key of its own).</summary>
    internal class TestCrypto : IDeviceCrypto
    {
        /// <summary>
        /// Aes.Create gives each instance a random key, so only the same instance can read back
        /// what it encrypted.
        /// </summary>
        private readonly Aes _aes = Aes.Create();

        public byte[] Encrypt(byte[] data) => _aes.EncryptCbc(data, new byte[16]);

        public byte[] Decrypt(byte[] data) => _aes.DecryptCbc(data, new byte[16]);

        /// <summary>
        /// A new key makes data encrypted before the reset unreadable.
        /// </summary>
        public void Reset() => _aes.GenerateKey();
    }
}
