using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;

namespace Obrabex.Sdx.ClientServer.CSLib.Tests
{
    /// <summary>
    /// A one-shot HTTPS endpoint on 127.0.0.1 for the tests: it records each request and answers it with the
    /// SOAP 1.2 envelope that the test gives for its action.
    /// </summary>
    sealed class LoopbackSoapServer : IDisposable
    {
        public class Request
        {
            /// <summary>
            /// Header names are matched case-insensitively. If a name repeats, the last value wins.
            /// </summary>
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body;
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port; Url reads the chosen one from LocalEndpoint once
        /// the listener has started.
        /// </summary>
        readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 _certificate;
        readonly Func<Request, (int Status, string Envelope)> _answer;
        /// <summary>
        /// Requests are queued as they arrive, so tests dequeue them in arrival order after a call
        /// returns.
        /// </summary>
        public readonly ConcurrentQueue<Request> Requests = new ConcurrentQueue<Request>();

        public LoopbackSoapServer(Func<Request, (int, string)> answer)
        {
            _answer = answer;
            // The certificate is valid from five minutes ago, so it is already valid when the
            // client checks it, until an hour from now.
            using (var rsa = RSA.Create(2048))
                _certificate = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                    .CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddHours(1));
            _listener.Start();
            // Not awaited; the loop runs until the listener is stopped.
            Task.Run(acceptLoop);
        }

        /// <summary>
        /// The host is localhost, to match the certificate's CN, and the path is /cp/.
        /// </summary>
        public string Url => "https://localhost:" + ((IPEndPoint)_listener.LocalEndpoint).Port + "/cp/";

        /// <summary>Connection options that trust this server's certificate.</summary>
        public ServiceConnectionOptions CreateOptions()
        {
            var options = new ServiceConnectionOptions();
            // This value reaches the server as the cookie attribute of the Info element, which the
            // tests read back.
            options.ClientInfo.Cookie = "device-1";
            options.HttMessageHandlerTweaker = h =>
            {
                // A self-signed certificate has no revocation list to check. The callback accepts
                // only a certificate whose thumbprint equals this server's.
                h.CheckCertificateRevocationList = false;
                h.ServerCertificateCustomValidationCallback = (m, c, ch, e) => c.Thumbprint == _certificate.Thumbprint;
                return h;
            };
            return options;
        }

        async Task acceptLoop()
        {
            while (true)
            {
                TcpClient client;
                // AcceptTcpClientAsync throws once Dispose stops the listener, and that ends the
                // loop.
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                // The task is discarded so the loop can go back to accepting at once.
                _ = Task.Run(() => serve(client));
            }
        }

        async Task serve(TcpClient client)
        {
            using (client)
            using (var ssl = new SslStream(client.GetStream()))
            {
                await ssl.AuthenticateAsServerAsync(_certificate);
                var request = new Request();
                var head = new StringBuilder();
                // Reading a byte at a time stops exactly at the blank line, so no body bytes are
                // consumed into the header text. Each byte becomes one char.
                while (!head.ToString().EndsWith("\r\n\r\n"))
                {
                    var b = ssl.ReadByte();
                    // A connection that closes before the header block ends is dropped without an
                    // answer.
                    if (b < 0)
                        return;
                    head.Append((char)b);
                }
                foreach (var line in head.ToString().Split("\r\n", StringSplitOptions.RemoveEmptyEntries))
                {
                    var colon = line.IndexOf(':');
                    // The request line has no colon and is skipped; a colon at index 0 is also
                    // skipped.
                    if (colon > 0)
                        request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
                // The request must carry Content-Length; without it the lookup throws and the
                // connection closes unanswered.
                var body = new byte[int.Parse(request.Headers["Content-Length"])];
                for (var read = 0; read < body.Length; )
                    read += await ssl.ReadAsync(body, read, body.Length - read);
                request.Body = Encoding.UTF8.GetString(body);
                Requests.Enqueue(request);

                var (status, envelope) = _answer(request);
                var content = Encoding.UTF8.GetBytes(envelope);
                // Any status other than 200 gets the reason phrase "Internal Server Error".
                // Content-Length counts the UTF-8 bytes, not the characters.
                var reply = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(status == 200 ? "OK" : "Internal Server Error")}\r\n" +
                    $"Content-Type: application/soap+xml; charset=utf-8\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                await ssl.WriteAsync(reply, 0, reply.Length);
                await ssl.WriteAsync(content, 0, content.Length);
                await ssl.FlushAsync();
            }
        }

        /// <summary>
        /// Builds a SOAP 1.2 envelope. The header and body are inserted as raw text, so they must
        /// be well-formed XML fragments.
        /// </summary>
        public static string Envelope(string header, string body) =>
            "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\"><s:Header>" + header + "</s:Header><s:Body>" + body + "</s:Body></s:Envelope>";

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
