/*
 * Defines the policy-note failure; the message-only constructor chains here with a null inner
 * exception, and both arguments go to the base.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception thrown from <see cref="PolicyNoteService"/>
    /// </summary>
    public class PolicyNoteException : MobileCoreException
    {
        public PolicyNoteException(string message)
            : this(message, null)
        {
        }

        public PolicyNoteException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
