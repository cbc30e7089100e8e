/*
 * Exposes one decrypted container node as a mail attachment. Only the node id and the accessor are
 * kept, so each GetContent or GetContentAsync call decrypts the whole container again and copies
 * the node's bytes into a new array. Id is the node id as decimal text, and Inline is always
 * false.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.ESI
{
	internal class DecryptedMailAttachment : IMailAttachment
	{
		readonly ContainerAccessor _container;
		uint _nodeId;

		public DecryptedMailAttachment(ContainerAccessor container, uint nodeId, string fileName, long? size)
		{
			_container = container;
			Filename = fileName;
			_nodeId = nodeId;
			Size = size;
		}

		public string Id => _nodeId.ToString();

		public string Filename { get; }

		public long? Size { get; }

		public byte[] GetContent()
		{
			using (var nodeStream = _container.GetNodeStream(_nodeId))
			{
				using (var ms = new MemoryStream())
				{
					nodeStream.CopyTo(ms);
					return ms.ToArray();
				}
			}
		}

		public async Task<byte[]> GetContentAsync()
		{
			using (var stream = await _container.GetNodeStreamAsync(_nodeId))
			{
				using (var ms = new MemoryStream())
				{
					await stream.CopyToAsync(ms);
					return ms.ToArray();
				}
			}
		}

		public bool Inline => false;
	}
}
