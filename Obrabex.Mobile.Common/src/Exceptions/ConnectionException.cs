/*
 * Defines the connection-failure exception; the single-argument constructor chains here with a
 * null inner exception, and both arguments then go to the base.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception thrown from <see cref="ConnectionService"/>
    /// </summary>
    public class ConnectionException : MobileCoreException
    {
        public ConnectionException(string message)
            : this(message, null)
        {
        }

        public ConnectionException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
