// Stand-in for Obrabex.Sdx.Mail's attachment part of a message (a MimeKit part).
using System.IO;

namespace Obrabex.Sdx.Mail.Parts
{
	public class MimeAttachment
	{
		readonly MimeKit.MimePart _part;

		internal MimeAttachment(MimeKit.MimePart part)
		{
			_part = part;
		}

		public string ContentId => _part.ContentId;

		public string Name => _part.FileName;

		public MimeKit.ContentDisposition ContentDisposition => _part.ContentDisposition;

		/// <summary>
		/// Opens the decoded content of the part.
		/// </summary>
		public Stream CreateContentStreamReader()
		{
			var ms = new MemoryStream();
			_part.Content?.DecodeTo(ms);
			ms.Position = 0;
			return ms;
		}
	}
}
