/*
 * Raised when a package cannot be opened; CanRequestAccess tells whether the user may ask the
 * sender for access.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    public class AccessPackageException : MobileCoreException
    {
        public AccessPackageException(string mediaId, bool canRequestAccess, string message, Exception innerException)
            : base(message, innerException)
        {
            MediaId = mediaId;
            CanRequestAccess = canRequestAccess;
        }

        public AccessPackageException(string message, Exception innerException)
            : this(null, false, message, innerException)
        {
        }

        public string MediaId { get; }
        public bool CanRequestAccess { get; }
    }
}
