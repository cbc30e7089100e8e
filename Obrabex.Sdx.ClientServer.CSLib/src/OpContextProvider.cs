/*
 * Holds per-call state for a service client as an extension on an OperationContext. The secret,
 * security token, client info, cookie and web request patcher are set once by the constructor and
 * exposed read-only. ServerTime and RequestSignature can be set by whatever code handles the call.
 * GetStats copies ServerTime into a CallStats.
 */
using System;
using System.ServiceModel;
using System.Net.Http;

using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.Internal;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    internal class CallStats
    {
        public string Action;
        public DateTime? ServerTime;
    }

    internal class OpContextProvider : IExtension<OperationContext>
    {
        readonly Secret _secret;
        private readonly string _cookie;
        readonly ClientInfo _ci;
        readonly SecurityTokenBase _token;
        WebRequestPatcher _wrp;

        public OpContextProvider(Secret secret, SecurityTokenBase token, ClientInfo ci, string cookie, WebRequestPatcher wrp)
        {
            _secret = secret;
            _token = token;
            _ci = ci;
            _cookie = cookie;
            _wrp = wrp;
        }

        public CallStats GetStats()
        {
            // Action is left null; only ServerTime is copied.
            return new CallStats { ServerTime=ServerTime };
        }

        public DateTime? ServerTime { get; set; }
        public string RequestSignature { get; set; }

        public string Cookie
        {
            get { return _cookie; }
        }

        public SecurityTokenBase Token
        {
            get { return _token; }
        }

        public ClientInfo ClientInfo
        {
            get { return _ci; }
        }

        public WebRequestPatcher Wrp
        {
            get { return _wrp; }
        }

        public Secret Secret
        {
            get { return _secret; }
        }

        /// <summary>
        /// Attach and Detach are empty, so the provider keeps no reference to the context it is
        /// added to.
        /// </summary>
        public void Attach(OperationContext owner)
        {
        }

        public void Detach(OperationContext owner)
        {
        }
    }
}
