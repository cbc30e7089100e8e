/*
 * Lends SyslogConnection objects to callers through RunWithConnection, keeping returned ones in a
 * list for reuse and limiting concurrent use with a semaphore sized by the configured pool size.
 * The callback gets a connected connection; on success the connection is flushed and put back at
 * the front of the list, and on failure it is disposed. Reused connections older than the
 * configured maximum age are dropped, and a reused connection that fails with certain socket
 * errors is replaced once by a new one. The static helpers find client certificates in the machine
 * and user personal stores from semicolon-separated thumbprints or name wildcards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrabex.Common.Diagnostics
{
    public class SyslogConnectionPool : IDisposable
    {
        /// <summary>
        /// Idle connections, most recently returned first; every access locks on the list itself.
        /// </summary>
        readonly LinkedList<SyslogConnection> _queue = new LinkedList<SyslogConnection>();

        readonly SyslogConfiguration _config;

        /// <summary>
        /// One slot is held for the whole of each RunWithConnection call.
        /// </summary>
        readonly SemaphoreSlim _poolSemaphore;

        bool _disposed;

        public static string PermittedSchemes
        {
            get { return "udp;tcp;net.udp;net.tcp;tls;tcps;net.tcps;stcp;https"; }
        }

        public SyslogConnectionPool(SyslogConfiguration config)
        {
            _config = config;
            _poolSemaphore = new SemaphoreSlim(config.PoolSize);

            // Wrapping both sides in semicolons makes this match only a whole entry, so a scheme
            // such as "tc" is rejected even though "tcp" contains it.
            if ((";" + PermittedSchemes + ";").Contains(";" + config.Server.Scheme + ";") == false)
            {
                throw new ArgumentException(string.Format(
                    "Unexpected URL: {0}. The following schemes are acceptable: {1}", config.Server, PermittedSchemes));
            }
        }

        public SyslogConfiguration Config
        {
            get { return _config; }
        }

        public static X509Certificate2Collection FindCertificates(string certReferences)
        {
            var collection = new X509Certificate2Collection();
            // A null or empty reference list returns an empty collection without opening any
            // store.
            if (string.IsNullOrEmpty(certReferences))
                return collection;

            var machineStore = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            var userStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            // References, trimmed and may not be empty
            var references =
                certReferences.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();

            try
            {
                machineStore.Open(OpenFlags.ReadOnly);
                userStore.Open(OpenFlags.ReadOnly);

                foreach (var store in new[] { machineStore, userStore })
                    foreach (var cer in store.Certificates)
                        if (cer.HasPrivateKey && references.Any(r => matchReference(r, cer)))
                            collection.Add(cer);
            }
            finally
            {
                // Both stores are closed even when opening or reading one of them throws.
                machineStore.Close();
                userStore.Close();
            }

            return collection;
        }

        /// <summary>
        /// A thumbprint match returns at once and skips the validity and usage checks; any other
        /// reference must name a certificate that is currently valid, usable for client
        /// authentication, and matched by the wildcard.
        /// </summary>
        static bool matchReference(string reference, X509Certificate2 cer)
        {
            // Thumbprint is fastest, and very specific.
            if (reference.Equals(cer.Thumbprint, StringComparison.OrdinalIgnoreCase))
                return true;

            // Key usage attributes, cannot be present in V3 if not used.

            var now = DateTime.UtcNow;
            if (cer.NotBefore > now || cer.NotAfter < now)
                return false;

            if (hasUsage(cer) == false)
                return false;

            // Wildcard matching simple name or full subject name
            var regex = new StringBuilder(reference.Length);
            regex.Append('^');
            wildcard2regex(reference, regex);
            regex.Append('$');
            // Matching is case-insensitive and anchored at both ends, so "web*" matches
            // "webserver" but not "mywebserver"; both the simple name and the full subject name
            // are tried.
            foreach (var name in new[] { cer.GetNameInfo(X509NameType.SimpleName, false), cer.SubjectName?.Format(false) })
                if (name != null && Regex.IsMatch(name, regex.ToString(), RegexOptions.IgnoreCase) == true)
                    return true;

            return false;
        }

        /// <summary>
        /// Converts a wildcard to a regex body: ? becomes any single character, * a lazy run of any
        /// characters, and regex metacharacters are backslash-escaped, so "*.example?" becomes
        /// ".*?\.example.".
        /// </summary>
        static void wildcard2regex(string wildcard, StringBuilder s)
        {
            // Runs of stars are collapsed first, e.g. "a***b" becomes "a*b", to avoid emitting
            // repeated ".*?" groups.
            while (wildcard.Contains("**"))
                wildcard = wildcard.Replace("**", "*");

            foreach (var c in wildcard)
            {
                switch (c)
                {
                    case '?':
                        s.Append('.');
                        break;
                    case '*':
                        s.Append(".*?");
                        break;
                    case '\\':
                    case '.':
                    case '[':
                    case ']':
                    case '(':
                    case ')':
                    case '$':
                    case '+':
                    case '^':
                    case '|':
                    case '{':
                    case '}':
                    case '<':
                    case '>':
                        s.Append('\\');
                        s.Append(c);
                        break;
                    default:
                        s.Append(c);
                        break;
                }
            }
        }

        static bool hasUsage(X509Certificate2 cert)
        {
            // Certificates before version 3 carry no extensions that could restrict usage, so they
            // pass.
            if (cert.Version < 3)
                return true;

            var eku =
                cert.Extensions.OfType<X509EnhancedKeyUsageExtension>()
                    .FirstOrDefault();
            // A version 3 certificate without an enhanced key usage extension is unrestricted and
            // passes; otherwise only the first such extension is checked.
            if (eku == null)
                return true;

            foreach (var o in eku.EnhancedKeyUsages)
                if (o.Value == "1.3.6.1.5.5.7.3.2") // client-auth
                    return true;

            return false;
        }

        public void Dispose()
        {
            // Set before cleanup so later RunWithConnection calls throw; only connections idle in
            // the list are disposed here.
            _disposed = true;

            lock (_queue)
            {
                foreach (var con in _queue)
                    con.Dispose();
                _queue.Clear();
            }

            if (_poolSemaphore != null)
                _poolSemaphore.Dispose();
        }

        /// <summary>
        /// Order: take a pool slot, take or create a connection, connect, run the callback and
        /// flush, then in finally either return the connection to the list or dispose it, and
        /// release the slot only if it was acquired.
        /// </summary>
        public void RunWithConnection(Action<SyslogConnection> callback, CancellationToken cancel)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName, "Connection pool has been closed");

            var poolWaitSuccess = false;
            SyslogConnection connection = null;
            var connectionSucess = false;

            try
            {
                // Limit concurrent use
                poolWaitSuccess = _poolSemaphore.Wait(-1, cancel);
                cancel.ThrowIfCancellationRequested();

                // Deque a preconnected connection, otherwise make a new one
                var preconnected = false;

                lock (_queue)
                {
                    while (true)
                    {
                        cancel.ThrowIfCancellationRequested();

                        // Takes from the front, which is the most recently returned and so the
                        // youngest connection.
                        if (_queue.First != null)
                        {
                            connection = _queue.First.Value;
                            _queue.RemoveFirst();
                            preconnected = true;
                        }
                        else
                        {
                            connection = new SyslogConnection(_config);
                            break;
                        }

                        // Skip expired connections. Kill the expired connection.
                        if (connection.Age <= _config.MaxPoolEntryAge)
                            break;

                        try
                        {
                            connection.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }

                // At this point we take the connection and do work with it. A new one will be provisiones smoothly.

                // Retry loop

                while (true)
                {
                    // Connect open if anything is wrong
                    connection.Connect();

                    // Run message delegate
                    try
                    {
                        // Connect runs on every pass and does nothing for a reused connection that
                        // is already open; a failure in Connect itself is not retried and goes
                        // straight to finally.
                        callback(connection);
                        connection.Flush();
                        break;
                    }
                    catch (Exception ioException) when (worthRetrying(ioException))
                    {
                        // Only a reused connection gets a retry: it is replaced by a new one and
                        // preconnected is cleared, so a second retryable failure is rethrown.
                        if (preconnected)
                        {
                            // retry!
                            try
                            {
                                connection.Dispose();
                            }
                            catch
                            {
                            }
                            connection = new SyslogConnection(_config);
                            preconnected = false;
                            continue;
                        }

                        // No preconnected connection, not worth retrying.
                        throw;
                    }
                }

                // Success! Done with the work.

                connection.Flush();

                // Only this flag makes finally put the connection back; any exception, including
                // cancellation, leaves it false and the connection is disposed.
                connectionSucess = true;
            }
            finally
            {
                if (connection != null)
                {
                    if (connectionSucess == false)
                    {
                        // Connection is assumed to be bad. Kill it.
                        connection.Dispose();
                    }
                    else
                    {
                        // Return connection to queue for reuse
                        lock (_queue)
                            _queue.AddFirst(connection);
                    }
                }

                // Guards against releasing a slot that was never taken when the wait was
                // cancelled.
                if (poolWaitSuccess)
                    _poolSemaphore.Release();
            }
        }

        static bool worthRetrying(Exception ioException)
        {
            // Looks at the exception and its direct inner exception, which covers IOException from
            // a stream write wrapping a SocketException; any other exception is not retried.
            var soEx = ioException as SocketException;
            if (soEx == null)
                soEx = ioException.InnerException as SocketException;

            // See e.g. http://www.hybrid-cloud-monitor.com/en/troubleshooting/afd-internal-error-10101.html
            // ECONNABORT, WSAECONNABORT, ECONNRESET & AFD Internal Error are transient faults. We wish to retry in this case.

            if (soEx == null)
                return false;

            if ((int)soEx.SocketErrorCode == 10057 || // 10057 ENOTCONN
                (int)soEx.SocketErrorCode == 10053 || // 10053 WSAECONNABORT
                (int)soEx.SocketErrorCode == 10054 || // 10054 WSAECONNRESET
                (int)soEx.SocketErrorCode == 10101)   // 10101 AFD internal error "Normal Disconnect".
                return true;

            return false;
        }
    }
}
