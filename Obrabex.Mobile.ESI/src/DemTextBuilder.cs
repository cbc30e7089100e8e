/*
 * Builds the subject, plain text, HTML text and Bcc for a DEM message by expanding templates with
 * values from the media properties, the local current time, the media id, the media label and the
 * user account. When the text needs a SHA1 GUID, an existing SHA1 hash from the contents is reused
 * unless AddBcc in the customer domain is requested; otherwise the hash is computed from the
 * stored data opened through device storage.
 */
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.Extensions;
using Obrabex.Mobile.Common.Contracts;
using System.ServiceModel.Channels;
using System;

namespace Obrabex.Mobile.ESI
{
	internal class DemTextBuilder
	{
		private IDeviceStorage _storage;
		public DemTextBuilder(IDeviceStorage storage)
		{
			if (storage == null)
				throw new System.ArgumentNullException("storage");

			_storage = storage;
		}

		public DemTextParameters GetDemText(
			StorageKey storageKey,
			MediaId id,
			DEMText demText,
			UserAccountInfo userAccountInfo,
			MediaProperties properties,
			MediaContents contents
			)
		{
			// DateTime.Now supplies local time, not UTC, to the template expander.
			var textReplacements = properties.CreateTemplateExpander(System.DateTime.Now, id, contents.MediaLabel, userAccountInfo);

			if (demText.ContainsSHA1Guid)
			{
				var hash = default(HashInfo);
				if (contents.HashInfo != null)
				{
					if (demText.IsAddBccInCustomerDomain == false)
					{
						// Array.Find returns null when no SHA1 entry exists, which sends control
						// into the recalculation below.
						hash = System.Array.Find(contents.HashInfo, h => h.Algorithm == DEMHashAlgorithms.SHA1);
					}
				}

				if (hash == null)
				{
					MediaContents syncContents = new MediaContents();

					using (var stream = _storage.Open(storageKey, StorageOpenFlags.None))
					{
						// AddBcc is passed into the hash calculation, and because only SHA1 is
						// requested, the first HashInfo entry is taken as the result.
						syncContents.CalculateHashes(demText.AddBcc, stream, DEMHashAlgorithms.SHA1);
					}

					hash = syncContents.HashInfo[0];
				}

				if (hash != null)
				{
					textReplacements["SHA1GUID"] = DEMText.ToSHA1Guid(hash.Value);
				}
			}

			string bcc = null;
			// An empty AddBcc is treated the same as a missing one, so Bcc stays null.
			if (string.IsNullOrEmpty(demText.AddBcc) == false)
			{
				bcc = demText.AddBcc;
			}

			string expandedSubject = textReplacements.Expand(demText.SubjectTemplate);
			string expandedText = textReplacements.Expand(demText.Text);
			string expandedTextHtml = textReplacements.ExpandHtml(demText.TextHtml);

			var parameters = new DemTextParameters()
			{
				Subject = expandedSubject,
				HtmlMessage = expandedTextHtml,
				PlainTextMessage = expandedText,
				Bcc = bcc
			};
			return parameters;
		}
	}
}
