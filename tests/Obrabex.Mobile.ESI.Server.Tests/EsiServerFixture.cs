using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EsiServer;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Xunit;

namespace Obrabex.Mobile.ESI.Tests
{
    /// <summary>
    /// The local ESI server on free localhost ports, with its data in a new folder. Its CA is taken from ESI_CA_DIR, whose
    /// esi-ca.crt must be in the machine's trust store (the app's certificate checks stay in force). Ann, Bob and Eve
    /// register and activate their accounts through the app's services, with the codes the server writes to its log.
    /// </summary>
    public class EsiServerFixture : IAsyncLifetime
    {
        public const string Password = "Pa55word";
        readonly StringWriter _log = new StringWriter();
        readonly string _data = Path.Combine(Path.GetTempPath(), "esi-tests-" + Guid.NewGuid().ToString("N"));
        EsiHost _host;

        public string Url => _host.Url;
        public readonly string Ann = "ann@example.org", Bob = "bob@example.org", Eve = "eve@example.org";

        static int freePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public async Task InitializeAsync()
        {
            var ca = Environment.GetEnvironmentVariable("ESI_CA_DIR") ?? Path.Combine(_data, "ca");
            _host = await EsiHost.StartAsync(_data, ca, freePort(), freePort(), Path.Combine(AppContext.BaseDirectory, "policies.xml"), _log);
            foreach (var email in new[] { Ann, Bob, Eve })
                Register(new App(Url), email, Password);
        }

        /// <summary>The last value that the server's log gives after the text.</summary>
        public string LogValue(string text) =>
            Regex.Matches(_log.ToString(), Regex.Escape(text) + @": (\S+)").Last().Groups[1].Value;

        public void Register(App app, string email, string password)
        {
            var captcha = app.Accounts.GetCaptcha(email, 120, 40, true);
            app.Accounts.RegisterAccount(App.Registration(email, password, captcha.Cookie, LogValue("Captcha for " + email)));
            app.Accounts.ActivateAccount(LogValue("Activation code for " + email));
        }

        public async Task<App> SignedIn(string email)
        {
            var app = new App(Url);
            await app.SignIn(email, Password);
            return app;
        }

        public Task<IMailMessage> Send(string subject, params string[] to) => Send("confidential", subject, to);

        /// <summary>A message from Ann of the classification, prepared and registered by her app, as it reaches its recipients.</summary>
        public async Task<IMailMessage> Send(string classification, string subject, string[] to)
        {
            var ann = await SignedIn(Ann);
            var message = new MailMessage
            {
                Sender = new MailRecipient(Ann, "Ann Able"),
                To = to.Select(x => new MailRecipient(x, x)).ToArray(),
                Subject = subject,
                MessageBody = new MessageBody("Quarterly figures attached.", "<p>Quarterly figures attached.</p>")
            };
            var sent = await ann.Encryption.PrepareMessage(message, classification);
            await ann.Encryption.RegisterMessage(sent.RegistrationInfo, sent.Recipients);

            var package = sent.Content.Attachments.Single();
            var bytes = await package.GetContentAsync();
            var received = new MailMessage { Id = Guid.NewGuid().ToString("N"), Sender = sent.Content.Sender, To = sent.Content.To, Subject = subject, MessageBody = sent.Content.MessageBody };
            received.Attachments.Add(new ByteArrayAttachment(null, package.Filename, bytes.Length, bytes));
            return received;
        }

        public async Task DisposeAsync()
        {
            await _host.DisposeAsync();
            Directory.Delete(_data, true);
        }
    }
}
