/*
 * Turns exceptions into user-facing text: a few known exception types map to fixed messages,
 * anything else falls back to the caller's default, and the result is localized when the container
 * resolves a string localizer.
 */
using System;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Mail.Common.Contracts;
using Prism.Ioc;

namespace Obrabex.Mobile.Mail.Common.Exceptions
{
    public class ExceptionTranslator
    {
        /// <summary>
        /// Shared instance; the protected constructor means only subclasses can create others.
        /// </summary>
        public static ExceptionTranslator Current = new ExceptionTranslator();

        protected ExceptionTranslator()
        {
        }

        public string ToUIMessage(Exception ex, string defaultMessage)
        {
            var message = exceptionToFriendlyMessage(ex, defaultMessage);
            // The localizer is resolved twice, once to test for null and once to localize the
            // message.
            return ContainerLocator.Container.Resolve<IStringLocalizer>() != null ?
                ContainerLocator.Container.Resolve<IStringLocalizer>().Localize(message) : message;
        }

        private string exceptionToFriendlyMessage(Exception ex, string defaultMessage)
        {
            if (ex is NotImplementedException)
            {
                return "Not implemented yet!";
            }

            // Timeouts and ConnectionException share the same connectivity message.
            if (ex is TimeoutException || ex is ConnectionException)
            {
                return "There was an error communicating with the remote server. Your device could be offline or the server could be experiencing difficulties.";
            }

            // For example, an ArgumentException, or a null ex, matches no type test and returns
            // defaultMessage, which is then localized.
            return defaultMessage;
        }
    }
}
