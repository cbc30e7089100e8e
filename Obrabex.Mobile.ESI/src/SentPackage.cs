/*
 * Builds a read-only-ish view of a sent package from a service MediaInfo record, copying ids,
 * label, timestamps, recipients, status and classification into the package contract.
 */
using System;
using System.Linq;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Mobile.ESI
{
	public class SentPackage : ISentPackage
	{
		public SentPackage (MediaInfo sentPackage)
		{
			Properties = new PackageProperties();

			MediaId = sentPackage.Id.MediaGuid;
			Properties.Subject = sentPackage.Properties.Description;
			MediaLabel = sentPackage.Contents.MediaLabel;

			// A missing properties object or recipient list yields an empty recipients array
			// rather than null.
			Properties.Recipients = sentPackage.Properties?.RecipientList?.Select(r => new MailRecipient(r.Filter, r.DisplayName))?.ToArray() ?? new MailRecipient[0];

			LastAccessedUtc = sentPackage.LastAccessUtc;
			RegisteredAtUtc = sentPackage.RegistrationUtc;

			Properties.ValidFromUtc = sentPackage.Properties.NotBeforeUtc;
			Properties.ValidUntilUtc = sentPackage.Properties.NotAfterUtc;

			LastUpdatedUtc = sentPackage.LastUpdateUtc;

			// Status is mapped by enum member name, so Enum.Parse throws if the service status has
			// no same-named PackageStatus member.
			Status = (PackageStatus) Enum.Parse(typeof(PackageStatus), sentPackage.Status.ToString());
			// A null pending count counts as zero, so the flag is true only for a count of one or
			// more.
			ContainsAccessRequests = (sentPackage.PendingAccessRequestsCount ?? 0) > 0;

			Properties.ClassificationId = sentPackage.Properties.SecurityLabelId;
			Properties.ClassificationName = sentPackage.Properties.SecurityLabelName;
		}

		public Guid MediaId { get; }
		public string MediaLabel { get; }
		public DateTime? LastAccessedUtc { get; set; }
		public DateTime? LastUpdatedUtc { get; set; }
		public DateTime RegisteredAtUtc { get; }
		public PackageStatus Status { get; set; }
		public PackageProperties Properties { get; }
		public bool ContainsAccessRequests { get; set; }
	}
}
