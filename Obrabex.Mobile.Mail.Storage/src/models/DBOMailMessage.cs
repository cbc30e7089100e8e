/*
 * Holds one stored mail message keyed by its string Id, with bodies, preview, read and draft
 * flags, and lists of its attachments and recipients.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel.DataAnnotations;

	using Obrabex.Mobile.Common.Models;

	internal class DBOMailMessage
	{
		/// <summary>
		/// Starts both lists empty, so callers can add attachments and recipients without null
		/// checks.
		/// </summary>
		public DBOMailMessage()
		{
			Attachments = new List<DBOAttachment>();
			Recipients = new List<DBOMailRecipient>();
		}

		public List<DBOAttachment> Attachments { get; set; }

		public int CachedState { get; set; }

		public string Classification { get; set; }

		public bool HasAttachments { get; set; }

		public string HtmlMessageBody { get; set; }

		[Key]
		public string Id { get; set; }

		public bool IsDraft { get; set; }

		public bool IsEncrypted { get; set; }

		public string PlainTextBody { get; set; }

		public string Preview { get; set; }

		public bool Read { get; set; }

		public List<DBOMailRecipient> Recipients { get; set; }

		public string ReplyingToId { get; set; }

		public string Sender { get; set; }

		public string Subject { get; set; }

		public DateTime TimeUtc { get; set; }

		public MessageType Type { get; set; }
		public string ReportTag { get; set; }

	}


}
