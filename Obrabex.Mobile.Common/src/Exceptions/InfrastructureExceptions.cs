/*
 * Defines storage failures: a general StorageException, a protection-related subclass and a
 * not-found subclass that remembers the requested StorageKey. Both subclasses derive from
 * StorageException, so a single catch of StorageException handles all three, and a handler can
 * read Key to see which entry was missing.
 */
using System;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Common.Exceptions
{

    /// <summary>
    /// A storage exception that comes as a result of attempting to 
    /// open a file for a key that does not exist
    /// </summary>
    public class StorageFileNotFoundException : StorageException
    {
        /// <summary>
        /// This is set only by the constructor, so it always matches the key given when the
        /// exception was created.
        /// </summary>
        public StorageKey Key { get; }

        public StorageFileNotFoundException(StorageKey key, string message, Exception inner) : base(message, inner)
        {
            Key = key;
        }

        /// <summary>
        /// Chains with a null inner exception, so Key is still assigned by the full constructor.
        /// </summary>
        public StorageFileNotFoundException(StorageKey key, string message) : this(key, message, null)
        {
        }
    }
    /// <summary>
    /// A general storage exception
    /// </summary>
    public class StorageException : MobileCoreException
    {
        public StorageException(string message, Exception inner) : base(message, inner)
        {
        }

        public StorageException(string message) : this(message, null)
        { }
    }

    /// <summary>
    /// A <see cref="StorageException"/> that relates to storage protection of a given 
    /// file.
    /// </summary>
    public class StorageProtectionException : StorageException
    {
        public StorageProtectionException(string message, Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Calls the one-argument base constructor, which in turn supplies a null inner exception.
        /// </summary>
        public StorageProtectionException(string message) : base(message)
        { }
    }
}
