/*
 * Presents a decrypted container message through IMailMessage, combining the source message, the
 * container's access information and the decrypted body. ReadMessage has to run first: until it
 * does, MessageBody, To, Cc, Attachments and Classification are null. It reads the body once,
 * copies inline parts into byte arrays, wraps every other file node as a DecryptedMailAttachment
 * that decrypts only when its content is asked for, and looks up the classification by display
 * name. Most setters throw NotSupportedException; only To, Cc, Classification and HasError can be
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Mail;
using Obrabex.Sdx.Mail.Parts;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.ESI
{
	internal class DecryptedMailMessage : IMailMessage
	{
		readonly ContainerAccessor _container;
		MessageBody _body;
		readonly IMailMessage _sourceMessage;
		List<IMailAttachment> _attachments;

		public DecryptedMailMessage(ContainerAccessor container, IMailMessage sourceMessage)
		{
			_container = container;
			_sourceMessage = sourceMessage;
			IsExternal = sourceMessage.IsExternal;
		}

		public async Task ReadMessage(IMailEncryptionService encryptionService)
		{
			using (var messageBodyStream = await _container.GetMessageBody())
			{
				// If a plain text or HTML view is missing, its content is passed on as null.
				_body = new MessageBody(messageBodyStream.PlainTextView?.Content, messageBodyStream.HtmlView?.Content);

				foreach (var attachment in messageBodyStream.GetInlineAttachments())
				{
					// Inline content is read into memory here because the body stream is disposed
					// when the using block ends.
					_body.InlineAttachments.Add(new ByteArrayAttachment(
						contentId: attachment.ContentId,
						fileName: attachment.Name,
						size: attachment.ContentDisposition?.Size,
						contents: StreamHelper.ReadAllBytes(attachment.CreateContentStreamReader()),
						isInline: false));
				}

				// Recipients are mapped with false and null as the last two MailRecipient
				// arguments, the same mapping that ContainerAccessor.GetRecipientsAsync uses.
				To = messageBodyStream.To.Select(x => new MailRecipient(x.Address, x.DisplayName, false, null)).ToArray();
				Cc = messageBodyStream.Cc.Select(x => new MailRecipient(x.Address, x.DisplayName, false, null)).ToArray();
			}

			_attachments = new List<IMailAttachment>();

			foreach (var iattachment in await _container.GetAttachments())
			{
				// The node's uncompressed length is reported as the attachment size.
				_attachments.Add(new DecryptedMailAttachment(_container, iattachment.NodeId, iattachment.Name, iattachment.LengthUncompressed));
			}

			// We need to find the correct classification, as we only have the name which will include parenthesized defaults suffix.
			var classifications = await encryptionService.GetClassifications();
			var classification = classifications.GetClassificationByNameOrDefault(_container.AccessInfo.ClassificationDisplayName);
			// Only the Id and Sensitivity of the matched classification are copied into a new
			// MessageClassification.
			Classification = new MessageClassification
			{
				Id = classification.Id,
				Sensitivity = classification.Sensitivity
			};
		}

		public string Id
		{
			get
			{
				// Internal messages keep the source id, while external ones are identified by the
				// media id from the access information.
				if (!_sourceMessage.IsExternal)
					return _sourceMessage.Id;

				return MediaId;
			}
			set { throw new NotSupportedException(); }
		}

		public string MediaId => _container.AccessInfo.Id.ToString();

		public string Subject
		{
			// Falls back to the access information description when the source message or its
			// subject is null.
			get { return _sourceMessage?.Subject ?? _container.AccessInfo.Description; }
			set { throw new NotSupportedException(); }
		}

		public string Preview
		{
			get { return string.Empty; }
			set { throw new NotSupportedException(); }
		}

		public bool Read
		{
			get { return true; }
			set { throw new NotSupportedException(); }
		}

		public MessageType MessageType
		{
			get { return MessageType.Internal; }
			set { throw new NotSupportedException(); }
		}

		public DateTime TimeUtc
		{
			// Without a registration time, each read returns the current UTC time, so the value
			// can differ from one read to the next.
			get { return _container.AccessInfo.RegistrationUtc ?? DateTime.UtcNow; }
			set { throw new NotSupportedException(); }
		}

		public MailRecipient Sender
		{
			get
			{
				// Sender is chosen in this order: the source message sender, then the creator from
				// the access information, otherwise null.
				if (_sourceMessage?.Sender != null)
					return _sourceMessage.Sender;

				if (_container.AccessInfo.CreatorInfo != null)
					return new MailRecipient(_container.AccessInfo.CreatorInfo.EmailAddress, _container.AccessInfo.CreatorInfo.DisplayName, false, null);
				else
					return null;
			}

			set { throw new NotSupportedException(); }
		}

		public MailRecipient[] To { get; set; }

		public MailRecipient[] Cc { get; set; }

		public MailRecipient[] Bcc
		{
			// Each read returns a new empty array.
			get { return new MailRecipient[0]; }
			set { throw new NotSupportedException(); }
		}

		public IList<IMailAttachment> Attachments => _attachments;

		public MessageBody MessageBody
		{
			get { return _body; }
			set { throw new NotSupportedException(); }
		}

		public MessageClassification Classification { get; set; }

		public bool IsEncrypted()
		{
			return true;
		}

		public bool IsExternal { get; }

		public bool HasError { get; set; }

		public MessageRestrictions Restrictions
		{
			get
			{
				// Flags are combined with |=; for example, a non-optional NoPrint set to "1"
				// together with an optional NoExtract set to "1" gives only DoNotPrint.
				var restriction = MessageRestrictions.None;

				// Unfortunately the REST API returns 1 or 0 for the value rather than true/false
				// Also need to treat any optional restrictions as not enforced, as per other clients
				if (_container.AccessInfo.RestrictionList.Any(x => x.Id == "NoPrint" && x.Value == "1" && !x.IsOptional))
					restriction |= MessageRestrictions.DoNotPrint;

				if (_container.AccessInfo.RestrictionList.Any(x => x.Id == "NoExtract" && x.Value == "1" && !x.IsOptional))
					restriction |= MessageRestrictions.DoNotExtract;

				return restriction;
			}
		}

		public string ReportTag { get; }
	}
}
