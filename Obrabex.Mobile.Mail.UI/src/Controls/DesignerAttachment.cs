/*
 * Supplies an IMailAttachment that holds only an id, a filename and an optional size, with no
 * content behind it.
 */
using System;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    internal class DesignerAttachment : IMailAttachment
    {
        public DesignerAttachment(string id, string filename, long? size)
        {
            Id = id;
            Filename = filename;
            Size = size;
        }

        public string Id { get; }

        public string Filename { get; }

        public long? Size { get; }

        /// <summary>
        /// Always reports the attachment as not inline.
        /// </summary>
        public bool Inline => false;

        public byte[] GetContent()
        {
            // Reading content is not supported by this type, in either the synchronous or the
            // asynchronous form.
            throw new NotSupportedException();
        }

        public Task<byte[]> GetContentAsync()
        {
            // The exception is thrown directly when the method is called, rather than being
            // returned inside a faulted task.
            throw new NotSupportedException();
        }
    }
}
