/*
 * Carries the IMailAttachment behind an attachment click so that event handlers can tell which
 * attachment was chosen. The value is fixed when the object is built.
 */
using System;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.UI.Controls
{
    /// <summary>
    /// Represents arguments for attachment clicked events
    /// </summary>
    public class AttachmentClickedEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new instance of the <see cref="AttachmentClickedEventArgs"/> class
        /// </summary>
        /// <param name="attachment"><see cref="IMailAttachment"/> relating to click</param>
        public AttachmentClickedEventArgs(IMailAttachment attachment)
        {
            // The attachment is stored as passed, with no null check. The property has no setter,
            // so the value cannot change afterwards.
            Attachment = attachment;
        }

        /// <summary>
        /// Gets <see cref="IMailAttachment"/> for this click
        /// </summary>
        public IMailAttachment Attachment { get; }
    }
}
