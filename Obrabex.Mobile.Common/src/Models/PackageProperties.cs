/*
 * The editable properties of a sent package. On an update, properties left null are not changed.
 */
using System;

namespace Obrabex.Mobile.Common.Models
{
    public class PackageProperties
    {
        public string Subject { get; set; }
        public MailRecipient[] Recipients { get; set; }
        public DateTime? ValidFromUtc { get; set; }
        public DateTime? ValidUntilUtc { get; set; }
        public string ClassificationId { get; set; }
        public string ClassificationName { get; set; }
    }
}
