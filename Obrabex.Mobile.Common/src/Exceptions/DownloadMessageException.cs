/*
 * Defines the download-failure exception; the message-only constructor chains with a null inner
 * exception.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception thrown from <see cref="DownloadMessageService"/>
    /// </summary>
    public class DownloadMessageException : MobileCoreException
    {
        public DownloadMessageException(string message)
            : this(message, null)
        {
        }

        /// <summary>
        /// Unlike the access-message exception, this passes no third argument to the base
        /// constructor.
        /// </summary>
        public DownloadMessageException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
