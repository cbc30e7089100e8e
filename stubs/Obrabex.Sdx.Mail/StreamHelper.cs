// Stand-in for Obrabex.Sdx.Mail's StreamHelper: reads what is left of a stream.
using System.IO;

namespace Obrabex.Sdx.Mail
{
	public static class StreamHelper
	{
		public static byte[] ReadAllBytes(Stream stream)
		{
			using (var ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				return ms.ToArray();
			}
		}
	}
}
