/*
 * Defines two package-preparation failures that derive from PreparePackageException: one raised
 * while registering a package, and one for a send policy the client cannot handle.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception thrown from <see cref="RegisterPackageService"/>
    /// </summary>
    public class RegisterPackageException : PreparePackageException
    {
        /// <summary>
        /// Chains with a null inner exception.
        /// </summary>
        public RegisterPackageException(string message) : this(message, null)
        {
        }

        public RegisterPackageException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// An exception thrown when the policy used to send a message is not supported by the mobile client
    /// </summary>
    public class PolicyNotSupportedException : PreparePackageException
    {
        public PolicyNotSupportedException(string message) : this(message, null)
        {
        }

        /// <summary>
        /// Unlike RegisterPackageException, this forwards an extra true argument to the base
        /// constructor.
        /// </summary>
        public PolicyNotSupportedException(string message, Exception inner) : base(message, inner, true)
        {
        }
    }
}
