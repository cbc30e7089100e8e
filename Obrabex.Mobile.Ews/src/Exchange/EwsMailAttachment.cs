/*
 * Wraps an EWS attachment for the mail layer, reading content through a folder cache keyed by Id.
 * Only GetContentAsync loads from the server, and only for file attachments, storing the bytes in
 * the cache; GetContent returns only what is cached, otherwise null.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Microsoft.Exchange.WebServices.Data;

namespace Obrabex.Mobile.Ews.Exchange
{
	public class EwsMailAttachment : IMailAttachment
	{
		private readonly Attachment _attachment;
		private readonly IFolderCache _cache;

		public EwsMailAttachment(Attachment attachment, IFolderCache cache)
		{
			_attachment = attachment;
			_cache = cache;
		}

		/// <summary>
		/// Inline attachments with a non-blank ContentId are keyed by it, all others by the
		/// attachment Id; this is also the cache key.
		/// </summary>
		public string Id => Inline && !string.IsNullOrWhiteSpace(_attachment.ContentId) ? _attachment.ContentId : _attachment.Id;
		public string Filename => _attachment.Name;
		public long? Size => (long)_attachment.Size;
		public bool Inline => _attachment.IsInline;

		public byte[] GetContent()
		{
			var cachedContent = _cache.GetAttachmentData(Id);

			if (cachedContent != null)
			{
				return cachedContent;
			}

			return null;
		}

		public async Task<byte[]> GetContentAsync()
		{
			var cachedContent = _cache.GetAttachmentData(Id);

			if (cachedContent != null)
			{
				return cachedContent;
			}

			if (_attachment is FileAttachment content)
			{
				await _attachment.Load();
				_cache.WriteAttachmentData(Id, content.Content);
				return content.Content;
			}

			return null;
		}
	}
}
