/*
 * Base of the app's own exceptions. ShowToUser marks a message written for the user, which may be
 * shown as it is.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    public class MobileCoreException : Exception
    {
        public MobileCoreException(string message) : this(message, null)
        {
        }

        public MobileCoreException(string message, Exception inner, bool showToUser = false) : base(message, inner)
        {
            ShowToUser = showToUser;
        }

        public bool ShowToUser { get; }
    }
}
