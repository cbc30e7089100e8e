// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data): the errors a request gives.
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Microsoft.Exchange.WebServices.Data
{
    public class ServiceRemoteException : Exception
    {
        public ServiceRemoteException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }

    /// <summary>The request did not get an answer: no such server, or it refused the credentials (401).</summary>
    public class ServiceRequestException : ServiceRemoteException
    {
        public ServiceRequestException(string message, Exception innerException) : base(message, innerException)
        {
        }

        internal static ServiceRequestException NoServer(string host) => new ServiceRequestException(
            $"The request failed. The remote name could not be resolved: '{host}'",
            new WebException($"The remote name could not be resolved: '{host}'", WebExceptionStatus.NameResolutionFailure));

        internal static ServiceRequestException Unauthorized() => new ServiceRequestException(
            "The request failed. The remote server returned an error: (401) Unauthorized.",
            new WebException("The remote server returned an error: (401) Unauthorized.", null, WebExceptionStatus.ProtocolError,
                (UnauthorizedResponse)RuntimeHelpers.GetUninitializedObject(typeof(UnauthorizedResponse))));

        // The HTTP answer of a refused request; made without a constructor, as HttpWebResponse has no usable one.
        private class UnauthorizedResponse : HttpWebResponse
        {
            private UnauthorizedResponse() : base(null, default(StreamingContext))
            {
            }

            public override HttpStatusCode StatusCode => HttpStatusCode.Unauthorized;
        }
    }

    /// <summary>The server answered with an error.</summary>
    public class ServiceResponseException : ServiceRemoteException
    {
        public ServiceResponseException(ServiceError errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public ServiceError ErrorCode { get; }
    }
}
