using System;

namespace Obrabex.Mobile.Mail.Common.Exceptions
{
    /// <summary>
    /// The subscription service could not reach the store or the subscription server.
    /// </summary>
    public class SubscriptionServiceException : Exception
    {
        public SubscriptionServiceException(string message) : base(message)
        {
        }

        public SubscriptionServiceException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
