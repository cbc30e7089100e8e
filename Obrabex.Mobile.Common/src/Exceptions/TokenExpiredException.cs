/*
 * Defines the exception for an expired token when automatic sign-in is not possible; it derives
 * from MobileCoreException, not AccountException.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception for when a users token expires and the user cannot automatically be logged in.
    /// </summary>
    public class TokenExpiredException : MobileCoreException
    {
        public TokenExpiredException(string message) : this(message, null)
        {
        }

        /// <summary>
        /// Forwards both arguments unchanged; the message-only constructor supplies null here.
        /// </summary>
        public TokenExpiredException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
