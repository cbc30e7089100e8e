/*
 * Defines the exception for failures while opening protected messages; both constructors end in
 * the base constructor, which also receives a true argument.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception thrown from <see cref="AccessMessageService"/>
    /// </summary>
    public class AccessMessageException : MobileCoreException
    {
        public AccessMessageException(string message)
            : this(message, null)
        {
        }

        /// <summary>
        /// The single-argument constructor arrives here with a null inner exception.
        /// </summary>
        public AccessMessageException(string message, Exception inner)
            : base(message, inner, true)
        {
        }
    }
}
