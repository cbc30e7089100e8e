using System;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.ServiceModel;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    // ReSharper disable once InconsistentNaming
    /// <summary>
    /// Lets the current operation patch the web requests created for http and https.
    /// </summary>
    internal class WebRequestPatcher
    {
        private readonly Func<WebRequest, WebRequest> _action;

        public static bool IsAvailable => s_defaultHandler.Value != null;

        /// <summary>
        /// Throws if WRP does not work and an action is given. Check <see cref="IsAvailable"/> if such a state is relevant
        /// </summary>
        public WebRequestPatcher(Func<WebRequest, WebRequest> action)
        {
            if (!IsAvailable)
            {
                if (action != null)
                    throw new NotSupportedException("WebRequestPatcher does not work on this platform");
                return;
            }
            _action = action;
        }

        private class Handler : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var request = (HttpWebRequest)s_defaultHandler.Value.Create(uri);
                return OperationContext.Current?.Extensions.Find<OpContextProvider>()?.Wrp?._action?.Invoke(request) ?? request;
            }
        }

        private static readonly Lazy<IWebRequestCreate> s_defaultHandler = new Lazy<IWebRequestCreate>(() =>
        {
            try
            {
                // This should work for the .net types and the mono boundle.
                var t = typeof(IWebRequestCreate).Assembly.GetType("System.Net.HttpRequestCreator", false, true);
                if (t == null)
                {
                    t = typeof(IWebRequestCreate).Assembly.GetType("System.Net.WebRequest+HttpRequestCreator", false, true);
                }
                var result = Activator.CreateInstance(t, nonPublic: true) as IWebRequestCreate;
                if (result != null)
                {
                    var h = new Handler();
                    WebRequest.RegisterPrefix("http://", h);
                    WebRequest.RegisterPrefix("https://", h);
                }
                return result;
            }
            catch
            {
                return null;
            }
        }, LazyThreadSafetyMode.PublicationOnly);
    }
}
