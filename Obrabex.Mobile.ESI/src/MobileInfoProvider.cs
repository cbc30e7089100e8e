using System.IO;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Mail;
using Obrabex.Mobile.Common.Contracts;
using System;

namespace Obrabex.Mobile.ESI
{
	internal class MobileInfoProvider : IInfoProvider
	{
		public Stream Open(INode node, IStreamInfo streamInfo, object sourceHint)
		{
			MimeMessage messageBody = sourceHint as MimeMessage;
			if (messageBody != null)
			{
				// We have to copy this to a stream because Sdx will Seek, which is not supported,
				// and Position, which causes this to also get called because stream is null
				// due to the "out of process" behaviour of the extension host
				var result = new MemoryStream();
				messageBody.Write(result);
				result.Seek(0, SeekOrigin.Begin);
				return result;
			}
			var attachment = sourceHint as IMailAttachment;
			if (attachment != null)
			{
				return new MemoryStream(((IMailAttachment) sourceHint).GetContent());
			}

			return null;
		}

		public void UpdateDirectoryEntry(INode node, IStreamInfo streamInfo, object sourceHint)
		{
			// This is hit when doing seal or unseal, but because hosting the SEE via the extensions project seems to spawn the process with the stream not being the container one, its meaningless
			var fileNode = node as IFileNode;
			if (fileNode != null)
			{
				fileNode.CreationTimeUtc = fileNode.ModificationTimeUtc = fileNode.LastAccessTimeUtc = DateTime.UtcNow;
			}
		}
	}
}
