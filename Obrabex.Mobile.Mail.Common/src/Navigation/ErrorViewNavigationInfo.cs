/*
 * Navigation data for the error page: a message to show and the exception behind it, both fixed at
 * construction.
 */
using System;

namespace Obrabex.Mobile.Mail.Common.Navigation
{
    public class ErrorViewNavigationInfo
    {
        public ErrorViewNavigationInfo(string message, Exception exception)
        {
            Message = message;
            Exception = exception;
        }

        public string Message { get; }

        public Exception Exception { get; }
    }
}
