/*
 * Holds messages fetched for a folder; Succeeded stays true unless set to false.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class FolderMessageResult
    {
        public bool Succeeded { get; set; } = true;

        public IEnumerable<IMailMessage> Messages { get; set; }
    }
}
