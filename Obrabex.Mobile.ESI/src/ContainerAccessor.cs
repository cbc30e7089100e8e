/*
 * Decrypts an encrypted container carried as a mail attachment, using the key from the SDX access
 * information. Each public method builds a new container, gives it a KeyManager made from the
 * unpacked key, reads the whole attachment content into memory and then looks up nodes, so every
 * call parses the container again and nothing is cached between calls. The root node named
 * messagebody.eml holds the message itself, and every other root file node counts as an
 * attachment. Node content is copied into a new MemoryStream rewound to the start before the
 * container stream is disposed, so callers get a stream that does not depend on the container
 * buffer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Mail;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.ESI
{
	/// <summary>
	/// A wrapper class around the container.
	/// </summary>
	internal class ContainerAccessor
	{
		/// <summary>
		/// Name of the root entry that holds the message; listing and recipient lookup compare it
		/// case-insensitively, while GetMessageBody passes it to FindChild as it stands.
		/// </summary>
		const string MessageBodyAttachment = "messagebody.eml";

		readonly IMailAttachment _containerAttachment;

		public ContainerAccessor(IMailAttachment containerAttachment, MediaAccessInfo accessInfo)
		{
			_containerAttachment = containerAttachment;
			AccessInfo = accessInfo;
		}

		/// <summary>
		/// The SDX access information from the request.
		/// </summary>
		public MediaAccessInfo AccessInfo { get; }

		/// <summary>
		/// Gets the message body of the encrypted message.
		/// </summary>
		/// <returns>The message body in EML format.</returns>
		public async Task<MimeMessage> GetMessageBody()
		{
			var container = ContainerFactory.Create();
			// The key retrieval has to be set before Read is called, because reading the container
			// needs the key to decrypt it.
			container.KeyRetrieval = new KeyManager(EncryptionKeyHelper.UnpackKey(AccessInfo.Key));

			using (var containerStream = new MemoryStream(await _containerAttachment.GetContentAsync()))
			{
				container.Read(containerStream);

				// The as-cast gives null both when the child is missing and when it is not a file
				// node, and either way the method falls through to return null.
				var node = container.Root.FindChild(MessageBodyAttachment) as IFileNode;
				if (node != null)
				{
					using (var messageBodyStream = node.FindStream().Open(containerStream, true))
					{
						return new MimeMessage(messageBodyStream);
					}
				}
			}

			// Reached when the root has no file node with the body name.
			return null;
		}

		/// <summary>
		/// Gets the attachment objects for the encrypted email.
		/// </summary>
		/// <returns>A collection of container nodes.</returns>
		public async Task<IEnumerable<IFileNode>> GetAttachments()
		{
			var attachments = new List<IFileNode>();
			var container = ContainerFactory.Create();
			container.KeyRetrieval = new KeyManager(EncryptionKeyHelper.UnpackKey(AccessInfo.Key));

			using (var containerStream = new MemoryStream(await _containerAttachment.GetContentAsync()))
			{
				container.Read(containerStream);

				foreach (var node in container.Root.Entries)
				{
					// The body node is skipped so that only real attachments are returned, and
					// root entries that are not IFileNode are dropped by the next check.
					if (string.Equals(node.Name, MessageBodyAttachment, System.StringComparison.OrdinalIgnoreCase))
						continue;

					if (node is IFileNode)
						attachments.Add((IFileNode)node);
				}
			}

			return attachments;
		}

		/// <summary>
		/// Gets the email recipients.
		/// </summary>
		/// <returns>The recipient list.</returns>
		public async Task<MailRecipient[]> GetRecipientsAsync()
		{
			var container = ContainerFactory.Create();
			container.KeyRetrieval = new KeyManager(EncryptionKeyHelper.UnpackKey(AccessInfo.Key));

			using (var containerStream = new MemoryStream(await _containerAttachment.GetContentAsync()))
			{
				container.Read(containerStream);

				// Recipients are taken only from the To header of the decrypted body, so Cc
				// addresses are not part of this result.
				foreach (var node in container.Root.Entries)
				{
					if (string.Equals(node.Name, MessageBodyAttachment, System.StringComparison.OrdinalIgnoreCase))
					{
						using (var nodeStream = node.FindStream().Open(containerStream))
						{
							return new MimeMessage(nodeStream)
								.To.Select(x => new MailRecipient(x.Address, x.DisplayName, false, null))
								.ToArray();
						}
					}
				}
			}

			// When no body node is found, the result is an empty array rather than null.
			return new MailRecipient[] { };
		}

		public async Task<Stream> GetNodeStreamAsync(uint nodeId)
		{
			var container = ContainerFactory.Create();
			container.KeyRetrieval = new KeyManager(EncryptionKeyHelper.UnpackKey(AccessInfo.Key));
			var messageBody = await _containerAttachment.GetContentAsync();
			using (var containerStream = new MemoryStream(messageBody))
			{
				container.Read(containerStream);
				// nodeId is expected to be an IFileNode.NodeId from GetAttachments, as passed
				// through DecryptedMailAttachment.
				IStreamInfo stream = container.Find(nodeId).FindStream();
				using (Stream nodeStream = stream.Open(containerStream))
				{
					// The node's bytes are copied into a separate buffer because nodeStream and
					// containerStream are disposed when the using blocks end, and the stream is
					// rewound so the caller reads from the first byte.
					var ms = new MemoryStream();
					await nodeStream.CopyToAsync(ms);
					ms.Seek(0, SeekOrigin.Begin);
					return ms;
				}
			}
		}

		/// <summary>
		/// Synchronous counterpart of GetNodeStreamAsync, reading the attachment through GetContent
		/// instead of GetContentAsync.
		/// </summary>
		public Stream GetNodeStream(uint nodeId)
		{
			var container = ContainerFactory.Create();
			container.KeyRetrieval = new KeyManager(EncryptionKeyHelper.UnpackKey(AccessInfo.Key));
			var messageBody = _containerAttachment.GetContent();
			using (var containerStream = new MemoryStream(messageBody))
			{
				container.Read(containerStream);
				IStreamInfo stream = container.Find(nodeId).FindStream();
				using (Stream nodeStream = stream.Open(containerStream))
				{
					var ms = new MemoryStream();
					nodeStream.CopyTo(ms);
					ms.Seek(0, SeekOrigin.Begin);
					return ms;
				}
			}
		}
	}
}
