/*
 * Sets up WCF for the runtime it runs on. Runtime traits are detected once per process as
 * WcfPlatform flags and combined with ServiceConnectionOptions to build the HTTPS transport, the
 * message encoder and the channel factory. When HttpWebRequest is used, a WebRequestPatcher lambda
 * applies the proxy, keep-alive, certificate validation, the tweaker and Mono's SOAPAction rewrite
 * to each request; otherwise GetEndpointBindingParameters supplies an HttpClientHandler
 * configurator. Both paths share certificateValidationCallback, which reads revocation and
 * root-pinning settings from the registry. With certificate authentication, the request signature
 * is carried from the write step to the read step through the OpContextProvider of the current
 * OperationContext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Text;
using Obrabex.Common.Crypto;
using Microsoft.Win32;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    ///     This class contains all WCF and platform subtleties. The code shouldn't depend on anything except
    ///     the platform or WCF specific, it shouldn't know about CPConnection and it should model WCF structure
    ///     as closely as possible while being able to work around current WCF behavior.
    /// </summary>
    internal class WcfQuirks
    {
        /// <summary>
        /// These flags are fixed at construction, so every isPlatform check on one instance sees
        /// the same traits.
        /// </summary>
        private readonly WcfPlatform _platform;
        private readonly ServiceConnectionOptions _options;

        /// <summary>
        /// This is true only when every bit in want is set. For example, want = Mono|Jit is false
        /// for flags NetStandard|Mono, and want = None is always true.
        /// </summary>
        private bool isPlatform(WcfPlatform want)
        {
            return (_platform & want) == want;
        }

        /// <summary>
        /// Returns the process-wide flags that s_defaultPlatform computes on first use.
        /// </summary>
        public static WcfPlatform GetPlatform()
        {
            return s_defaultPlatform.Value;
        }

        public WcfQuirks(WcfPlatform platform, ServiceConnectionOptions options)
        {
            _platform = platform;
            _options = options;
        }

        /// <summary>
        /// When true, <see cref="HttpWebRequest"/> is used by the transport and patched through
        /// <see cref="WebRequestPatcher"/>; otherwise the HttpClientHandler is configured instead.
        /// </summary>
        public bool UsesHttpWebRequest
        {
            get
            {
                // Mono is tested before NetStandard because detection always sets NetStandard.
                // NetStandard|Mono must still choose HttpWebRequest.
                if (isPlatform(WcfPlatform.Mono))
                    return true;
                if (isPlatform(WcfPlatform.NetStandard))
                    return false;
                return true;
            }
        }

        public WebRequestPatcher CreateWebRequestPatcher()
        {
            if (UsesHttpWebRequest)
            {
                // The returned patcher throws NotSupportedException if
                // WebRequestPatcher.IsAvailable is false, because the action is non-null. The
                // lambda itself only runs for requests made while the current OperationContext
                // holds an OpContextProvider whose Wrp is this patcher.
                return new WebRequestPatcher(r =>
                {
                    var hwr = r as HttpWebRequest;
                    r.Proxy = _options.Proxy;
                    if (hwr != null)
                    {
                        // Keep-alive is turned off only when a proxy is set, the platform is Mono
                        // and the proxy actually routes this URI (GetProxy returns a different
                        // URI). Bypassed hosts keep it on.
                        var ka = true;
                        // Mono will enter an infinite loop if the reply is an epr and a proxy is set.
                        if (r.Proxy != null && isPlatform(WcfPlatform.Mono) && r.Proxy.GetProxy(r.RequestUri) != r.RequestUri)
                            ka = false;
                        hwr.KeepAlive = ka;

                        hwr.ServerCertificateValidationCallback = certificateValidationCallback;
                        if (_options.HttpWebRequestTweaker != null)
                        {
                            // A null return keeps the original request. Both variables are
                            // reassigned so that the Mono patch below and the returned value use
                            // the replacement, but keep-alive and the validation callback were set
                            // only on the original.
                            var hwr2 = _options.HttpWebRequestTweaker(hwr) ?? hwr;
                            hwr = hwr2;
                            r = hwr2;
                        }

                        if (isPlatform(WcfPlatform.Mono))
                        {
                            // On Mono the SOAPAction header is moved into the content type.
                            var f = typeof(HttpWebRequest).GetField("webHeaders", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                            // If the private field does not exist in this runtime, the headers are
                            // left unchanged.
                            if (f != null)
                            {
                                // Existing headers are copied into the new collection before it
                                // replaces the field, because hwr.Headers reads that field.
                                var c = new SoapActionWebHeaderCollection(hwr);
                                // ReSharper disable once PossibleNullReferenceException
                                c.Add(hwr.Headers);
                                f.SetValue(hwr, c);
                            }
                        }
                    }

                    return r;
                });
            }

            return null;
        }

        /// <summary>
        /// Off Windows, revocation checking is always on. A 32-bit or Mono process reads
        /// Software\Obrabex, while a 64-bit process reads the Wow6432Node view. A missing value
        /// counts as 1, and only 0 disables checking. The registry is read again on every call.
        /// </summary>
        private static bool getCheckCrl()
        {
            if (!CryptoFactory.IsWindows)
                return true;
            var checkRevocation = (int?)Registry.GetValue((CryptoFactory.IsMono || IntPtr.Size == 4 ? "HKEY_LOCAL_MACHINE\\Software" : "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node") + "\\Obrabex", "CheckRevocation", 1) ?? 1;
            return checkRevocation != 0;
        }

        /// <summary>
        /// Validation happens in two stages. First, if revocation checking is on, the certificate
        /// is rejected when any chain element reports OfflineRevocation or RevocationStatusUnknown.
        /// Second, if root thumbprints are configured, the chain's root must match one of them.
        /// </summary>
        private bool certificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // Off Windows, or when the value is absent, this becomes "", which yields no pins.
            var thumbprints = getRegistryValue("RootThumbprints", null) ?? "";

            if (getCheckCrl())
            {
                var enumerator = chain.ChainElements.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    var element = enumerator.Current;
                    var status = element.ChainElementStatus;
                    if (status != null)
                        foreach (X509ChainStatus s in status)
                        {
                            if (((int)s.Status & (int)X509ChainStatusFlags.OfflineRevocation) != 0 ||
                                ((int)s.Status & (int)X509ChainStatusFlags.RevocationStatusUnknown) != 0)
                                return false;
                        }
                }
            }

            // A multi-string registry value is used as is. A single string is split on ';' or ','
            // and each part is trimmed of whitespace and NUL characters; for example " AB12;cd34
            // ," gives ["AB12", "cd34"].
            var ts = thumbprints as string[] ?? thumbprints.ToString().Trim()
                .Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim().Trim('\x00')).ToArray();
            // With no pins, the result is just the platform's own verdict.
            if (ts.Length == 0)
                return sslPolicyErrors == SslPolicyErrors.None;
            // Once pins exist, any policy error or an empty chain rejects the certificate.
            if (sslPolicyErrors != SslPolicyErrors.None || chain.ChainElements.Count == 0)
                return false;
            // The last chain element is taken as the root. The comparison ignores case, so a pin
            // "ab12" matches a thumbprint "AB12".
            var thumbprint = chain.ChainElements[chain.ChainElements.Count - 1].Certificate.Thumbprint;
            foreach (var t in ts)
            {
                if (t.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
        
        /// <summary>
        /// This uses the same registry view selection as getCheckCrl, but under the Obrabex\Switch
        /// subkey. def is returned off Windows or when the value is missing.
        /// </summary>
        private static object getRegistryValue(string valueName, object def)
        {
            if (!CryptoFactory.IsWindows)
                return def;
            return Registry.GetValue((CryptoFactory.IsMono || IntPtr.Size == 4 ? "HKEY_LOCAL_MACHINE\\Software" : "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node") + "\\Obrabex\\Switch", valueName, def);
        }

        public BindingElement CreateTextMessageBindingElement(MessageVersion mv, Encoding encoding)
        {
            if (_options.UseCertificateAuthentication)
            {
                return new CustomTextMessageBindingElement(mv, encoding)
                {
                    OnBeforeWrite = doc =>
                    {
                        // The signature is kept on the operation's OpContextProvider so the reply
                        // can be checked against it. If no provider exists, the signature is
                        // dropped and the read step passes null.
                        var sig = SignedSoapHelper.Sign(doc, _options.UserCertificate);
                        var op = OperationContext.Current?.Extensions.Find<OpContextProvider>();
                        if (op != null)
                            op.RequestSignature = sig;
                        return true;
                    },
                    OnBeforeRead = doc =>
                    {
                        var sig = OperationContext.Current?.Extensions.Find<OpContextProvider>()?.RequestSignature;
                        // The reply is verified against the configured server certificates and the
                        // stored request signature, with a 15-minute TimeSpan argument.
                        SignedSoapHelper.VerifySecurity(doc, _options.ServerCertificates, _options.VerifySigningCertificate, sig, TimeSpan.FromMinutes(15));
                        return false;
                    }
                };
            }
            else
                return new TextMessageEncodingBindingElement(mv, encoding);
        }

        /// <summary>
        /// Returns a ChannelFactory that works around several platform and WCF issues
        /// </summary>
        public ChannelFactory<I> CreateChannelFactory<I>(CustomBinding cb, EndpointAddress ep) where I : class
        {
            // Detection sets Jit on every non-Mono runtime. On Mono, it sets Jit unless
            // ReleaseComObject throws PlatformNotSupportedException or NotSupportedException.
            ChannelFactory<I> ret;
            // Without a JIT a channel factory that works around the Mono quirks is needed.
            if (isPlatform(WcfPlatform.Jit))
            {
                ret = new ChannelFactory<I>(cb, ep);
            }
            else
            {
                ret = new MonoQuirksChannelFactory<I>(cb, ep);
            }
            // Each factory gets a CpMessageInspector that holds this quirks instance.
            ret.Endpoint.EndpointBehaviors.Add(new CpMessageInspector(this));
            return ret;
        }

        /// <summary>
        /// When <see cref="HttpWebRequest"/> is not used, returns a factory that configures the HttpClientHandler
        /// of the transport. Tweaker can provide a different handler.
        /// </summary>
        public IEnumerable<object> GetEndpointBindingParameters()
        {
            // On the HttpWebRequest path the sequence is empty. Otherwise it holds one function,
            // which runs when the transport creates its handler.
            if (!UsesHttpWebRequest)
            {
                yield return new Func<HttpClientHandler, HttpMessageHandler>(handler =>
                {
                    handler.Proxy = _options.Proxy;
                    // The handler allows only TLS 1.2, does not follow redirects, and shares the
                    // certificate callback and revocation setting with the HttpWebRequest path.
                    handler.SslProtocols = SslProtocols.Tls12;
                    handler.AllowAutoRedirect = false;
                    handler.ServerCertificateCustomValidationCallback = certificateValidationCallback;
                    handler.CheckCertificateRevocationList = getCheckCrl();
                    if (_options.HttMessageHandlerTweaker != null)
                        handler = _options.HttMessageHandlerTweaker(handler) ?? handler;
                    return handler;
                });
            }
        }

        /// <summary>
        /// Some WCF runtimes throw NotImplementedException or NotSupportedException from
        /// ClientMessageInspectors. In that case the inspector is added through a public
        /// MessageInspectors property declared on the runtime's concrete type. If that property is
        /// absent or is not an IList, the original exception is rethrown.
        /// </summary>
        public void AddClientMessageInspector(ClientRuntime clientRuntime, IClientMessageInspector inspector)
        {
            try
            {
                clientRuntime.ClientMessageInspectors.Add(inspector);
            }
            catch (Exception e) when (e is NotImplementedException || e is NotSupportedException)
            {
                var prop = clientRuntime.GetType().GetProperty("MessageInspectors", BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (prop != null)
                {
                    if (prop.GetValue(clientRuntime) is IList list)
                    {
                        list.Add(inspector);
                        return;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// The transport uses anonymous authentication, buffered transfer, no cookies and the
        /// default system proxy, and local addresses are not bypassed. Keep-alive is disabled only
        /// on Mono with a configured proxy.
        /// </summary>
        public HttpsTransportBindingElement CreateHttpsTransportBindingElement()
        {
            var tbe = new HttpsTransportBindingElement
            {
                BypassProxyOnLocal = false,
                UseDefaultWebProxy = true,
                MaxReceivedMessageSize = _options.MaxReceivedMessageSize,
                MaxBufferSize = _options.MaxBufferSize,
                TransferMode = TransferMode.Buffered,
                KeepAliveEnabled = _options.Proxy == null || !isPlatform(WcfPlatform.Mono),
                AllowCookies = false,
                AuthenticationScheme = AuthenticationSchemes.Anonymous,
            };
            return tbe;
        }

        public void DoneWithSecurityHeader(MessageHeaders headers)
        {
            // On Mono the WS-Security header is removed outright. Elsewhere it is added to
            // UnderstoodHeaders, so it counts as processed in WCF's mustUnderstand check.
            if (_platform.HasFlag(WcfPlatform.Mono))
            {
                headers.RemoveAll("Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
                return;
            }
            var i = headers.FindHeader("Security", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");
            if (i != -1)
                headers.UnderstoodHeaders.Add(headers[i]);
        }

        /// <summary>
        /// NetStandard is always set. For example, .NET on Windows gives NetStandard|Jit|Windows,
        /// and a Mono runtime whose ReleaseComObject throws an unrelated exception, such as
        /// ArgumentException for a non-COM object, gives NetStandard|Mono|Jit.
        /// </summary>
        private static readonly Lazy<WcfPlatform> s_defaultPlatform = new Lazy<WcfPlatform>(() => 
        {
            var ret = WcfPlatform.None;
            ret |= WcfPlatform.NetStandard;
            var framework = RuntimeInformation.FrameworkDescription;
            if (Type.GetType("Mono.Runtime") != null)
            {
                ret |= WcfPlatform.Mono;
                try
                {
                    Marshal.ReleaseComObject(new object());
                    ret |= WcfPlatform.Jit;
                }
                catch (Exception e) when (e is PlatformNotSupportedException || e is NotSupportedException) { }
                catch
                {
                    ret |= WcfPlatform.Jit;
                }
            }
            else
                ret |= WcfPlatform.Jit;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                ret |= WcfPlatform.Windows;
            return ret;
        });

        /// <summary>
        /// Moves the SOAPAction header into the action parameter of the request's content type.
        /// </summary>
        private class SoapActionWebHeaderCollection : System.Net.WebHeaderCollection
        {
            /// <summary>
            /// The request whose ContentType receives the action parameter.
            /// </summary>
            private readonly HttpWebRequest _request;

            public SoapActionWebHeaderCollection(HttpWebRequest request)
            {
                _request = request;
            }

            // ReSharper disable once InconsistentNaming
            public override void Set(string name, string value)
            {
                // The name is matched case-sensitively. The action is appended only once, with its
                // quotes stripped; for example, the value "\"urn:x\"" turns ContentType
                // "application/soap+xml" into "application/soap+xml; action=\"urn:x\"".
                if (name == "SOAPAction")
                {
                    if (!_request.ContentType.Contains("action="))
                        _request.ContentType += "; action=\"" + value.Trim('"') + "\"";
                }
                else
                {
                    base.Set(name, value);
                }
            }
        }
    }
}
