// Stand-in for Obrabex.Sdx.Mail's text view of a message body (plain text or HTML).
namespace Obrabex.Sdx.Mail.Parts
{
	public class MimeTextView
	{
		public MimeTextView(string content)
		{
			Content = content;
		}

		public string Content { get; }
	}
}
