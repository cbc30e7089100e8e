/*
 * Carries an HTTP status code together with the message and optional inner exception of a
 * connector failure, passing false as the base constructor's third argument.
 */
using Obrabex.Mobile.Common.Exceptions;
using System;
using System.Net;

namespace Obrabex.Mobile.Mail.Common.Exceptions
{
    public class SalesForceConnectorException : MobileCoreException
    {
        public HttpStatusCode StatusCode { get; }

        /// <summary>
        /// Delegates to the full constructor with a null inner exception.
        /// </summary>
        public SalesForceConnectorException(HttpStatusCode statusCode, string message) : this(statusCode, message, null)
        {
        }

        public SalesForceConnectorException(HttpStatusCode statusCode, string message, Exception inner) : base(message, inner, false)
        {
            StatusCode = statusCode;
        }
    }
}
