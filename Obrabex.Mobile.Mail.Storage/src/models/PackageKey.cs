/*
 * Keeps per-package key material under PackageId, with base64 text, an end of validity, a display
 * name and raw data.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	using System;
	using System.ComponentModel.DataAnnotations;

	internal class PackageKey
	{
		[Key]public string PackageId { get; set; }

		public string ESIKeyEncryptedBase64 { get; set; }

		public DateTime ValidUntil { get; set; }

		public string ClassifiationDisplayName { get; set; }

		public byte[] Data { get; set; }
	}
}
