/*
 * Turns the MIME body of a policy note into HTML for display. Parse reads the text as a MIME
 * message, and when the message has an HTML view, ProcessHtml writes each inline attachment to the
 * device cache and points its cid reference at the file. Otherwise ProcessPlainText HTML-encodes
 * the text line by line inside one paragraph. Any failure comes out as an AccessPackageException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Sdx.Mail;

namespace Obrabex.Mobile.ESI
{
	internal class PolicyNoteParser
	{
		public static string Parse (string messageId, string content, IDeviceStorage storage)
		{
			try
			{
				// The string is encoded as UTF-8 and then parsed as a MIME message.
				using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(content)))
				{
					var message = new MimeMessage(stream);

					// When the message has both an HTML and a plain view, the HTML view wins.
					if (message.HasHtmlView)
					{
						return ProcessHtml(messageId, message, storage);
					}
					else
					{
						return ProcessPlainText(message);
					}
				}
			}
			catch (Exception exception)
			{
				// This also wraps failures from the cache writes inside ProcessHtml, not only from
				// parsing.
				throw new Common.Exceptions.AccessPackageException(message: "Failed to parse policy note message body", innerException: exception);
			}
		}


		private static string ProcessHtml (string messageId, MimeMessage message, IDeviceStorage storage)
		{
			//https addresses as src may not be cid's, these will get cleaned out by the HtmlSanitizer when rendered in webview.

			var htmlBuilder = new StringBuilder(message.HtmlView.Content);

			// Only attachments that have a content id can be referenced from the HTML, so the rest
			// are ignored.
			foreach (var inlineAttachment in message.Attachments.Where(x => !string.IsNullOrEmpty(x.ContentId)))
			{

				var cid = $"cid:{inlineAttachment.ContentId}";

				using (var attachmentStream = inlineAttachment.CreateContentStreamReader())
				{
					var fileHash = generateFileHash(messageId, inlineAttachment.ContentId);

					var key = new StorageKey(StorageType.Cache, fileHash);

					// The same message id and content id always give the same key, so rendering
					// the note again rewrites the same cache file.
					using (var fileStream = storage.Open(key, StorageOpenFlags.Create))
					{
						attachmentStream.CopyTo(fileStream);
					}

					var fileInfo = storage.GetInfo(key);

					// Because the "cid:" prefix is part of the search text, every reference is
					// replaced but bare occurrences of the id are left alone.
					htmlBuilder.Replace(cid, fileInfo.AbsolutePath);
				}


			}

			return htmlBuilder.ToString();
		}

		private static string ProcessPlainText (MimeMessage message)
		{
			var content = message.PlainTextView.Content;

			var builder = new StringBuilder();
			int lines = 0;

			//put text into p tag.
			builder.Append("<p>");

			using (var reader = new StringReader(content))
			{
				var line = string.Empty;
				// Content "a" newline "b<" gives "<p>a</br>b&lt;</p>"; empty content gives
				// "<p></p>".
				while ((line = reader.ReadLine()) != null)
				{
					if (lines > 0)
					{
						//using the br tag to add a carriage return
						builder.Append("</br>");
					}

					builder.Append(WebUtility.HtmlEncode(line));
					lines++;
				}
			}

			builder.Append("</p>");

			return builder.ToString();
		}

		/// <summary>
		/// Takes the MD5 of the ASCII bytes of messageId followed by cid. BitConverter writes the
		/// 16 bytes as dash-separated pairs, and removing the dashes leaves 32 hex characters.
		/// </summary>
		private static string generateFileHash (string messageid, string cid)
		{
			var sourcestring = messageid + cid;

			var source = Encoding.ASCII.GetBytes(sourcestring);

			var md5 = Obrabex.Common.Crypto.CryptoFactory.CreateMD5();

			var destination = md5.ComputeHash(source);

			var hex = BitConverter.ToString(destination);

			return hex.Replace("-", "");
		}

	}
}
