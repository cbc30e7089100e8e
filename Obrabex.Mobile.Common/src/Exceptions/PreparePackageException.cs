/*
 * Raised when a message cannot be made into a package for sending.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    public class PreparePackageException : MobileCoreException
    {
        public PreparePackageException(string message) : this(message, null)
        {
        }

        public PreparePackageException(string message, Exception inner, bool showToUser = false) : base(message, inner, showToUser)
        {
        }
    }
}
