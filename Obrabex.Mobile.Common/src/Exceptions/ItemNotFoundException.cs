/*
 * Derives directly from Exception, so handlers that catch MobileCoreException do not catch it.
 */
using System;

namespace Obrabex.Mobile.Common.Exceptions
{
    /// <summary>
    /// An exception to be thrown when an item is not found (such as in a collection)
    /// </summary>
    public class ItemNotFoundException : Exception
    {
        /// <summary>
        /// This is the only constructor, so callers must always pass an inner exception, or null.
        /// </summary>
        public ItemNotFoundException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
