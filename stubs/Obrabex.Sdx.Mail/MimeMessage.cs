// Stand-in for Obrabex.Sdx.Mail's MimeMessage: a MIME message read from a stream (parsed by MimeKit).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obrabex.Sdx.Mail.Parts;

namespace Obrabex.Sdx.Mail
{
	public class MimeMessage : IDisposable
	{
		readonly MimeKit.MimeMessage _message;

		public MimeMessage(Stream stream)
			: this(MimeKit.MimeMessage.Load(stream))
		{
		}

		internal MimeMessage(MimeKit.MimeMessage message)
		{
			_message = message;
		}

		public MimeTextView PlainTextView => _message.TextBody == null ? null : new MimeTextView(_message.TextBody);

		public MimeTextView HtmlView => _message.HtmlBody == null ? null : new MimeTextView(_message.HtmlBody);

		public bool HasHtmlView => _message.HtmlBody != null;

		public IEnumerable<MimeAddress> To => toAddresses(_message.To);

		public IEnumerable<MimeAddress> Cc => toAddresses(_message.Cc);

		/// <summary>
		/// Every part that is not the plain text or HTML body, inline parts included.
		/// </summary>
		public IEnumerable<MimeAttachment> Attachments => _message.BodyParts
			.OfType<MimeKit.MimePart>()
			.Where(p => !(p is MimeKit.TextPart t && !t.IsAttachment && (t.IsPlain || t.IsHtml)))
			.Select(p => new MimeAttachment(p));

		/// <summary>
		/// The parts that the HTML body refers to by content id.
		/// </summary>
		public IEnumerable<MimeAttachment> GetInlineAttachments() =>
			Attachments.Where(a => !string.IsNullOrEmpty(a.ContentId) && !(a.ContentDisposition?.IsAttachment ?? false));

		public void Write(Stream stream)
		{
			_message.WriteTo(stream);
		}

		public void Dispose()
		{
			_message.Dispose();
		}

		static IEnumerable<MimeAddress> toAddresses(MimeKit.InternetAddressList list) =>
			list.Mailboxes.Select(m => new MimeAddress(m.Address, m.Name)).ToArray();
	}
}
