/*
 * Holds one transport to a syslog server, chosen in Connect from the URI scheme: a UDP socket, a
 * plain TCP stream, or a TLS stream over TCP for any other scheme. Write turns a header and
 * message into bytes in a reused in-memory buffer, cuts them to the configured maximum length, and
 * sends them as one datagram or as one framed record on the stream. Connect must run before Write,
 * because Write silently does nothing while neither client exists. Flush pushes stream data out
 * and restarts the clock that Age reports, which a pool uses to retire idle connections.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Obrabex.Common.Diagnostics
{
    public class SyslogConnection : IDisposable
    {
        readonly X509Certificate2Collection _clientCertificates;

        UdpClient _udp;

        TcpClient _tcp;

        readonly bool _checkRevocation;

        /// <summary>
        /// Reused by every Write and reset to zero length first, so writes on one connection must
        /// not overlap.
        /// </summary>
        readonly MemoryStream _buf = new MemoryStream();

        /// <summary>
        /// Started by Connect and restarted by each Flush, so it measures the time since the last
        /// successful use.
        /// </summary>
        readonly Stopwatch _sinceLastWrite = new Stopwatch();

        Stream _stream;

        readonly Uri _server;

        readonly int _ttl;

        readonly int _timeout;

        readonly bool _ignoreSslErrors;

        readonly bool _rfc5424;

        readonly SslProtocols _protocols;

        /// <summary>
        /// Byte cap for header, space and message together, applied before any octet-count prefix
        /// or trailing newline is added.
        /// </summary>
        readonly int _maxLength;

        /// <summary>
        /// Can only be true in RFC5424 format; when set, each TCP record is prefixed by its byte
        /// length instead of ending in a newline.
        /// </summary>
        readonly bool _octetFraming;

        /// <summary>
        /// Only its preamble matters: it supplies the byte order mark put before non-ASCII RFC5424
        /// message text.
        /// </summary>
        readonly Encoding _utf8Bom = new UTF8Encoding(true);

        /// <summary>
        /// Name the server certificate is checked against during the TLS handshake; it falls back
        /// to the URI host.
        /// </summary>
        readonly string _tlsHost;

        public SyslogConnection(SyslogConfiguration config)
        {
            _clientCertificates = config.ClientCertificates;
            _rfc5424 = config.Format == SyslogFormat.RFC5424;
            _checkRevocation = config.CheckRevocation;
            _server = config.Server;
            _timeout = (int)config.Timeout.TotalMilliseconds;
            _ignoreSslErrors = config.IgnoreSslErrors;
            _ttl = config.Ttl;
            _protocols = config.TlsProtocols;
            // Default cap is 1024 bytes when the scheme contains "udp" anywhere (udp, net.udp) and
            // 8192 for every other scheme.
            _maxLength = config.MaxLength ??
                         (config.Server.Scheme.IndexOf("udp", StringComparison.OrdinalIgnoreCase) >= 0 ? 1024 : 8192);
            _octetFraming = _rfc5424 && config.OctetFraming;
            _tlsHost = config.TlsHost ?? _server.Host;
        }

        /// <summary>
        /// Closes the stream before the TCP client beneath it; exceptions while closing are
        /// swallowed.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_udp != null)
                    _udp.Close();
                _udp = null;

                if (_stream != null)
                    _stream.Close();
                _stream = null;

                if (_tcp != null)
                    _tcp.Close();
                _tcp = null;
            }
            catch
            {
                // Don't care, don't worry
            }
        }

        public TimeSpan Age
        {
            // Reports zero until Connect has started the clock.
            get { return _sinceLastWrite.IsRunning ? _sinceLastWrite.Elapsed : TimeSpan.Zero; }
        }

        public void Write(SyslogEvent evt)
        {
            Write(evt.Header, evt.Msg);
        }

        public void Write(string header, string message)
        {
            // An empty or null header drops the event; a null message is sent as empty text.
            if (string.IsNullOrEmpty(header))
                return;

            message = message ?? "";

            // Applies on UDP and on plain TCP without octet framing: header newlines become spaces
            // and message newlines become carriage returns, so one event stays on one line.
            if (_rfc5424 && (_stream is SslStream || _octetFraming) == false)
            {
                if (header.IndexOf('\n') != -1)
                    header = header.Replace('\n', ' ');

                if (message.IndexOf('\n') != -1)
                    message = message.Replace('\n', '\r');
            }

            // Write the bytes into a memory stream so that we can calculate the length of the whole message.

            _buf.SetLength(0);

            var bytes = Encoding.UTF8.GetBytes(header);
            _buf.Write(bytes, 0, bytes.Length);
            _buf.WriteByte((byte)' ');

            // Non-ASCII RFC5424 message text gets a UTF-8 byte order mark first; text made only of
            // characters below 127 is written without one.
            if (_rfc5424 && message.All(x => x < 127) == false)
                bytes = _utf8Bom.GetPreamble().Concat(_utf8Bom.GetBytes(message)).ToArray();
            else
                bytes = Encoding.UTF8.GetBytes(message);

            _buf.Write(bytes, 0, bytes.Length);
            // Truncation is by byte count, e.g. a 1500-byte buffer with a 1024 cap is sent as its
            // first 1024 bytes.
            if (_buf.Length > _maxLength)
                _buf.SetLength(_maxLength);

            if (_udp != null)
            {
                // GetBuffer returns the whole backing array, which can be longer than the content,
                // so the count comes from Length.
                _udp.Send(_buf.GetBuffer(), (int)_buf.Length);
                return;
            }

            if (_tcp != null)
            {
                // Octet framing first writes the decimal byte count and a space, e.g. "57 " for a
                // 57-byte record; otherwise byte 10 (newline) is appended after truncation, so it
                // is never cut off.
                if (_octetFraming)
                {
                    bytes = Encoding.UTF8.GetBytes(_buf.Length + " ");
                    _stream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    _buf.WriteByte(10);
                }

                _stream.Write(_buf.GetBuffer(), 0, (int)_buf.Length);
                return;
            }
        }

        public void Connect()
        {
            // Returns at once when a client already exists, so callers can invoke it before every
            // use.
            if (_udp != null || _tcp != null)
                return;

            _sinceLastWrite.Restart();

            if (_server.Scheme == "udp" || _server.Scheme == "net.udp")
            {
                // DontFragment and the configured TTL are set on the socket; an unset port falls
                // back to 514.
                _udp = new UdpClient { Ttl = (short)_ttl, DontFragment = true };
                _udp.Connect(_server.Host, _server.IsDefaultPort ? 514 : _server.Port);
                return;
            }

            if (_server.Scheme == "tcp" || _server.Scheme == "net.tcp")
            {
                _tcp = new TcpClient { SendTimeout = _timeout, ReceiveTimeout = _timeout };
                // An unset port falls back to 1468 for plain TCP.
                _tcp.Connect(_server.Host, _server.IsDefaultPort ? 1468 : _server.Port);
                _stream = _tcp.GetStream();
                return;
            }

            // TLS

            _tcp = new TcpClient { SendTimeout = _timeout, ReceiveTimeout = _timeout };
            // Every other scheme is treated as TLS, with 6514 as the fallback port; the validation
            // callback accepts the server certificate when there are no policy errors or when the
            // configuration says to ignore them.
            _tcp.Connect(_server.Host, _server.IsDefaultPort ? 6514 : _server.Port);
            _stream = new SslStream(_tcp.GetStream(), false,
                (object a, X509Certificate b, X509Chain c, SslPolicyErrors sslpe) =>
                    _ignoreSslErrors || sslpe == SslPolicyErrors.None);

            ((SslStream)_stream).AuthenticateAsClient(_tlsHost,
                _clientCertificates,
                _protocols,
                _checkRevocation);
        }

        public void Flush()
        {
            if (_stream != null)
                _stream.Flush();

            // Restarting here means the pool measures age from the last completed callback.
            _sinceLastWrite.Restart();
        }
    }
}
