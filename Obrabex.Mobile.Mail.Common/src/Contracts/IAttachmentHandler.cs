/*
 * Declares attachment handling: opening an attachment under given message restrictions, checking
 * whether it can be previewed, and picking photos or device files.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Obrabex.Mobile.Mail.Common.Contracts
{
    public interface IAttachmentHandler
    {
        Task OpenAttachment(IMailAttachment attachment, MessageRestrictions restrictions);
        Task<bool> CanPreview(IMailAttachment attachment);

        /// <summary>
        /// The method returns void, so the chosen attachments come back only through the callback.
        /// </summary>
        void AttachPhotoFromLibrary(Action<IEnumerable<IMailAttachment>> callback);
        void AttachFileFromDevice(Action<IEnumerable<IMailAttachment>> callback);
        void DismissHandlers();
    }
}
