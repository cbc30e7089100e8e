/*
 * Holds sent-package data for tests. The constructor's optional arguments fill the id, label,
 * subject, recipients and status. UpdateProperties merges a partial update into the existing
 * Properties object. Text and recipient fields change only when the incoming value is non-null,
 * while the validity dates are always overwritten.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

using System;

namespace Obrabex.Mobile.Mail.Services.TestServices
{
    public class TestSentPackage : ISentPackage
    {
        /// <summary>
        /// Leaves MediaId as Guid.Empty, MediaLabel as null and Status at its default, because only
        /// the other constructor sets them.
        /// </summary>
        public TestSentPackage()
        {

        }

        public TestSentPackage(Guid? mediaId = null, string mediaLabel = null, string subject = null, MailRecipient[] recipients = null, PackageStatus status = PackageStatus.Active)
        {
            // A null mediaId gets a fresh Guid, so each package built without one has a distinct
            // id.
            MediaId = mediaId ?? Guid.NewGuid();
            MediaLabel = mediaLabel;
            Properties.Subject = subject;
            Properties.Recipients = recipients;
            Status = status;
        }

        public Guid MediaId { get; set; }

        public string MediaLabel { get; }

        public DateTime? LastAccessedUtc { get; set; }

        public DateTime? LastUpdatedUtc { get; set; }

        public DateTime RegisteredAtUtc { get; set; }

        public PackageProperties Properties { get; } = new PackageProperties();

        public PackageStatus Status { get; set; }

        public bool ContainsAccessRequests { get; set; }

        public void UpdateProperties(PackageProperties properties)
        {
            if (properties.ClassificationId != null)
            {
                Properties.ClassificationId = properties.ClassificationId;
            }

            if (properties.ClassificationName != null)
            {
                Properties.ClassificationName = properties.ClassificationName;
            }

            if (properties.Recipients != null)
            {
                Properties.Recipients = properties.Recipients;
            }

            if (properties.Subject != null)
            {
                Properties.Subject = properties.Subject;
            }

            // Copied even when unset, so an update that omits dates replaces the current ones with
            // the incoming values.
            Properties.ValidFromUtc = properties.ValidFromUtc;
            Properties.ValidUntilUtc = properties.ValidUntilUtc;
        }
    }
}
