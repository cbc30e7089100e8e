/*
 * Holds expanded DEM text; GetAdditionalBcc splits Bcc on semicolons and drops empty entries, so
 * "a;;b" gives two entries.
 */
using System;

namespace Obrabex.Mobile.ESI
{
	class DemTextParameters
	{
		public string Subject { get; set; }
		public string HtmlMessage { get; set; }
		public string PlainTextMessage { get; set; }
		public string Bcc { get; set; }
		public string[] GetAdditionalBcc()
		{
			return (Bcc ?? string.Empty).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
		}
	}
}
