/*
 * Defines an AccountException subtype whose message, through the base constructors, also becomes
 * its UiMessage.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    public class SsoNotSupportedException : AccountException
    {
        public SsoNotSupportedException(string message) : base(message)
        {
        }

        public SsoNotSupportedException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
