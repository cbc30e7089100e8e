/*
 * Raised when a Microsoft sign-in fails; EventCode is one of MSALAuthenticationEventCodes.
 */
using System;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Exceptions
{
    public class MSALAuthenticationException : MobileCoreException
    {
        public MSALAuthenticationException(EventCode eventCode, string message, Exception inner) : base(message, inner)
        {
            EventCode = eventCode;
        }

        public EventCode EventCode { get; }
    }
}
