namespace Obrabex.Common.Diagnostics
{
    using System;
    using System.Collections.Concurrent;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Authentication;
    using System.Security.Cryptography.X509Certificates;

#if XAMARIN
    using Xamarin;
#endif

    public class SyslogConfiguration
    {
        public Uri Server = new Uri("udp://127.0.0.1:514");
        public TimeSpan Timeout = TimeSpan.FromSeconds(10);
        public bool IgnoreSslErrors;
        public X509Certificate2Collection ClientCertificates;
        public SyslogFormat Format = SyslogFormat.RFC5424;
        public bool CheckRevocation = true;
        public int? MaxLength;
        public int Ttl = 2;
        public SslProtocols TlsProtocols = SslProtocols.Tls12;
        public bool OctetFraming;
        public int PoolSize = 4;
        public TimeSpan MaxPoolEntryAge = TimeSpan.FromMinutes(2);
        public string TlsHost;
    }
}
