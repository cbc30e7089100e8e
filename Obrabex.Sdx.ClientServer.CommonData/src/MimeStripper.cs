/*
 * Copies a MIME message's header section from input to output, letting a callback drop single
 * headers, then either copies the body unchanged or leaves it out. Strip reads byte by byte and
 * gathers each header, with its folded continuation lines and line endings, into one buffer that
 * processHeader hands to the callback. StripMessageBody and CountRecipients are built on it.
 */
using System;
using System.IO;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public static class MimeStripper
	{
		public delegate bool			PermitHeaderDelegate(string headerName, byte[] headerData);

		public static void Strip(Stream input, Stream output, PermitHeaderDelegate permitHeaderCallback, bool stripBody)
		{
			// lastWasEol follows a CR; expectingWhitespace follows CR LF, when the next byte
			// decides whether the header continues (space or tab) or a new one starts.
			bool lastWasEol = false;
			bool expectingWhitespace = false;
			MemoryStream msLine = new MemoryStream();

			int i;
			while (true)
			{
				i = input.ReadByte();

				// empty line ends the headers
				if (i == 13 && expectingWhitespace)
				{
					lastWasEol = true;
					expectingWhitespace = false;
					i = input.ReadByte();
					if (i == 10)
					{
						if (msLine.Length > 0)
							processHeader(msLine, output, permitHeaderCallback);

						// The CR LF separator and the body are written only when the body is kept
						// and there is an output; otherwise both are left out.
						if (!stripBody && output != null)
						{
							output.Write(new byte[] { 13, 10 }, 0, 2);
							byte[] buffer = new byte[4096];
							int read;
							while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
								output.Write(buffer, 0, read);
						}
						return;
					}
				}

				if (i == -1)
				{
					if (msLine.Length > 0)
						processHeader(msLine, output, permitHeaderCallback);
					return;
				}

				switch (i)
				{
					case 13:
						lastWasEol = true;
						msLine.WriteByte((byte)i);
						continue;

					case 10:
						if (lastWasEol)
							expectingWhitespace = true;
						lastWasEol = false;
						msLine.WriteByte((byte)i);
						continue;
				}

				// A byte other than space or tab after a line end starts a new header, so the
				// buffered one is handled and the buffer emptied.
				if (expectingWhitespace && i != 32 && i != 9)
				{
					processHeader(msLine, output, permitHeaderCallback);
					msLine.Position = 0;
					msLine.SetLength(0);
				}

				msLine.WriteByte((byte)i);
				expectingWhitespace = lastWasEol = false;
			}
		}

		private static void processHeader(MemoryStream msLine, Stream output, PermitHeaderDelegate permitHeaderCallback)
		{
			byte[] line = msLine.ToArray();
			// The name is the ASCII text before the first colon; a line without a colon is written
			// without asking the callback. The callback receives the whole raw header, name and
			// line endings included.
			int ndx = Array.IndexOf<byte>(line, 0x3a);
			if (ndx != -1)
			{
				string headerName = System.Text.Encoding.ASCII.GetString(line, 0, ndx);

				if (permitHeaderCallback != null)
					if (!permitHeaderCallback(headerName, line))
						return;
			}

			if (output != null)
				output.Write(line, 0, line.Length);
		}

		public static byte[] StripMessageBody(byte[] originalMessageBody)
		{
			using (MemoryStream strip = new MemoryStream(originalMessageBody))
			using (MemoryStream stripped = new MemoryStream())
			{
				// Content-Type and Content-Transfer-Encoding are dropped and the body skipped;
				// because no blank line was written, the appended text supplies the new headers,
				// the separator and a placeholder body.
				Strip(strip, stripped, (hdrName, hdrValue) =>
				{
					return !hdrName.Equals("Content-Transfer-Encoding", StringComparison.OrdinalIgnoreCase) &&
						!hdrName.Equals("Content-Type", StringComparison.OrdinalIgnoreCase);
				}, true);

				byte[] newBody = System.Text.Encoding.ASCII.GetBytes(
					"Content-Type: text/plain; encoding=ascii\r\n" +
					"X-Contents-Removed: Removed\r\n\r\n" +
					"--- Message text removed ---\r\n");
				stripped.Write(newBody, 0, newBody.Length);

				return stripped.ToArray();
			}
		}

		public static int CountRecipients(Stream mimeStream)
		{
			int atCount = 0;
			// Output is null, so only the callback runs: each '@' byte in a To or Cc header,
			// continuation lines included, counts as one recipient.
			Strip(mimeStream, null, (header, body) =>
			{
				if (header.Trim().Equals("To", StringComparison.OrdinalIgnoreCase) ||
					header.Trim().Equals("Cc", StringComparison.OrdinalIgnoreCase))
				{
					foreach (byte b in body)
					{
						if (b == (byte)'@')
							atCount++;
					}
				}
				return true;
			}, true);
			return atCount;
		}
	}
}
