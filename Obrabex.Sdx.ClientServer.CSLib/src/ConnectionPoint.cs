/*
 * Holds the settings a client uses to reach a server: client identity, proxy, certificates,
 * optional hooks to adjust HTTP requests and handlers, and message size limits. The constructor
 * fills in client info and the verification predicate, and callers may override any of them
 * afterwards. The default predicate checks signing certificates by building an X509 chain and
 * caches each verdict in a static, lock-guarded dictionary keyed by thumbprint. SoapException
 * carries a fault message, code and action.
 */
using Obrabex.Sdx.ClientServer.CommonData;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Net.Http;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    public class ServiceConnectionOptions
    {
        public string DefaultServerName { get; set; }
        public Obrabex.Sdx.ClientServer.CommonData.ClientInfo ClientInfo { get; set; }
        public IWebProxy Proxy { get; set; }
        /// <summary>
        /// There is no separate switch: certificate authentication is on exactly when a user
        /// certificate is set.
        /// </summary>
        public bool UseCertificateAuthentication => UserCertificate != null;
        public X509Certificate2 UserCertificate { get; set; }
        public X509Certificate2Collection ServerCertificates { get; set; }
        public System.Func<HttpWebRequest, HttpWebRequest> HttpWebRequestTweaker { get; set; }
        public System.Func<HttpClientHandler, HttpClientHandler> HttMessageHandlerTweaker { get; set; }
        public long MaxReceivedMessageSize { get; set; } = 10000000;
        public int MaxBufferSize { get; set; } = 10000000;

        public ServiceConnectionOptions(Obrabex.Sdx.ClientServer.CommonData.ClientType ct = Obrabex.Sdx.ClientServer.CommonData.ClientType.Unknown)
        {
            ClientInfo = Obrabex.Sdx.ClientServer.CommonData.ClientInfo.CreateCurrent();
            // The enum's name is stored as text, so the default gives "Unknown".
            ClientInfo.ClientType = ct.ToString();
            DefaultServerName = "switch.obrabex.com";
            ServerCertificates = new X509Certificate2Collection();
            VerifySigningCertificate = DefaultVerifySigningCertificate;
            Proxy = null;
        }

        public System.Predicate<X509Certificate2> VerifySigningCertificate;
        /// <summary>
        /// One cache is shared by every instance and thread, so each access locks it.
        /// </summary>
        static readonly Dictionary<string, CertEntry> s_status = new Dictionary<string, ServiceConnectionOptions.CertEntry>();

        class CertEntry
        {
            public DateTime ExpiresAtUtc;
            public bool Status;
        }

        public static bool DefaultVerifySigningCertificate(X509Certificate2 certificate)
        {
            // A missing certificate or thumbprint fails at once and is never cached.
            if (certificate?.Thumbprint == null)
                return false;
            var policy = new X509ChainPolicy();
            lock (s_status)
            {
                CertEntry x;
                if (s_status.TryGetValue(certificate.Thumbprint, out x) && x.ExpiresAtUtc > DateTime.UtcNow)
                    return x.Status;
            }

            // The lock is released before the chain is built, so two threads may build at once;
            // the later write wins.
            using (var chain = new X509Chain() { ChainPolicy = policy })
            {
                bool status = chain.Build(certificate);
                lock (s_status)
                    s_status[certificate.Thumbprint] = new CertEntry() { ExpiresAtUtc = DateTime.UtcNow.AddSeconds(30), Status = status };
                return status;
            }
        }
    }

    public class SoapException : FaultException
    {
        protected SoapException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
        }

        public SoapException(string message, FaultCode code, string action)
            : base(new FaultReason(message), code, action)
        {
        }
    }
}
