// Stand-in for Obrabex.Sdx.Mail's MimeMessageBuilder: builds a message from addresses, subject and bodies (MimeKit writes it).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obrabex.Sdx.Mail
{
	public class MimeMessageBuilder : IDisposable
	{
		public MimeAddress From { get; set; }

		public MimeAddress Sender { get; set; }

		public List<MimeAddress> To { get; } = new List<MimeAddress>();

		public List<MimeAddress> Cc { get; } = new List<MimeAddress>();

		public List<MimeAddress> Bcc { get; } = new List<MimeAddress>();

		public string Subject { get; set; }

		public string PlainBody { get; set; }

		public string HtmlBody { get; set; }

		public MimeMessage Create()
		{
			var message = new MimeKit.MimeMessage();
			if (From != null)
				message.From.Add(toMailbox(From));
			if (Sender != null)
				message.Sender = toMailbox(Sender);
			message.To.AddRange(To.Select(toMailbox));
			message.Cc.AddRange(Cc.Select(toMailbox));
			message.Bcc.AddRange(Bcc.Select(toMailbox));
			message.Subject = Subject ?? string.Empty;
			message.Body = new MimeKit.BodyBuilder { TextBody = PlainBody, HtmlBody = HtmlBody }.ToMessageBody();
			return new MimeMessage(message);
		}

		public void Dispose()
		{
		}

		static MimeKit.MailboxAddress toMailbox(MimeAddress address) =>
			new MimeKit.MailboxAddress(address.DisplayName, address.Address);
	}
}
