/*
 * Marks a string as already being Markdown by putting a zero-width space in front of it. The
 * helpers test, add, strip and trim around that mark, escape Markdown special characters, and turn
 * the mark into a numeric entity inside XML text; the collection overloads apply the string
 * versions to every element.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Text;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public static class MarkdownHelper
	{
		public const string		MarkdownMarkText = "\u200b";
		public const string		MarkdownMarkEntities = "&#8203;";

		private static readonly char[]
								s_markdownEscape = new char[] { '\\', '`', '*', '_', '{', '}', '[', ']', '<', '>', '(', ')', '#', '+', '-', '.', '!', '|' };

		public static bool HasMarkdownMark(this string text)
		{
			return text?.StartsWith(MarkdownMarkText, StringComparison.Ordinal) ?? false;
		}

		/// <summary>
		/// Trims the text after the mark, so whitespace behind the mark is removed while the mark
		/// stays in front.
		/// </summary>
		public static string MarkdownTrim(this string text)
		{
			if (!HasMarkdownMark(text))
				return text?.Trim();

			return MarkdownMarkText + (text.Substring(MarkdownMarkText.Length).Trim());
		}

		/// <summary>
		/// Returns the same array instance when every element already has the wanted mark state;
		/// otherwise a new array is built.
		/// </summary>
		public static string[] MarkdownMark(this string[] array, bool addMark = true)
		{
			if (array == null || array.All(x => HasMarkdownMark(x) == addMark))
				return array;

			return array.Select(x => x.MarkdownMark(addMark)).ToArray();
		}

		public static List<string> MarkdownMark(this List<string> array, bool addMark = true)
		{
			if (array == null || array.All(x => HasMarkdownMark(x) == addMark))
				return array;

			return array.Select(x => x.MarkdownMark(addMark)).ToList();
		}

		/// <summary>
		/// No shortcut here: the result is a lazy projection that runs when enumerated.
		/// </summary>
		public static IEnumerable<string> MarkdownMark(this IEnumerable<string> array, bool addMark = true)
		{
			if (array == null)
				return null;

			return array.Select(x => x.MarkdownMark(addMark));
		}

		public static string[] RemoveMarkdownMark(this string[] array)
		{
			return array.MarkdownMark(false);
		}

		public static List<string> RemoveMarkdownMark(this List<string> array, bool addMark = true)
		{
			return array.MarkdownMark(false);
		}

		public static IEnumerable<string> RemoveMarkdownMark(this IEnumerable<string> array, bool addMark = true)
		{
			return array.MarkdownMark(false);
		}

		public static string MarkdownMark(this string text, bool addMark = true)
		{
			if (!addMark)
				return text.RemoveMarkdownMark();

			return text.AddMarkdownMark();
		}

		public static string RemoveMarkdownMark(this string text)
		{
			// Repeated marks are stripped too, so a doubly marked string comes back unmarked.
			while (text.HasMarkdownMark())
				text = text.Substring(MarkdownMarkText.Length);

			return text;
		}

		public static string AddMarkdownMark(this string text)
		{
			// Null, empty and already marked strings are returned unchanged.
			if (text.HasMarkdownMark() || String.IsNullOrEmpty(text))
				return text;

			return MarkdownMarkText + text;
		}

		public static string MarkdownTrim(this string text, params char[] trimChars)
		{
			if (!HasMarkdownMark(text))
				return text?.Trim(trimChars);

			return MarkdownMarkText + (text.Substring(MarkdownMarkText.Length).Trim(trimChars));
		}

		/// <summary>
		/// Puts a backslash before each Markdown special character, e.g. "a*b." becomes "a\*b\."
		/// behind the mark when addMark is set. Text that is already marked, or has no special
		/// character, is returned unchanged.
		/// </summary>
		public static string MarkdownEscape(this string text, bool addMark = true)
		{
			// none
			if (String.IsNullOrEmpty(text) || text.HasMarkdownMark())
				return text;

			int ndx = text.IndexOfAny(s_markdownEscape);
			if (ndx == -1)
				return text;

			// do escape
			StringBuilder result = new StringBuilder();
			if (addMark)
				result.Append(MarkdownMarkText);
			result.Append(text, 0, ndx);
			while (true)
			{
				result.Append('\\');
				result.Append(text[ndx]);
				// Stop once a special character ending the text is escaped; otherwise copy the
				// plain run up to the next one, or the rest of the text.
				if (ndx == text.Length - 1)
					break;
				int next = text.IndexOfAny(s_markdownEscape, ndx + 1);
				if (next == -1)
				{
					result.Append(text, ndx + 1, text.Length - ndx - 1);
					break;
				}
				result.Append(text, ndx + 1, next - ndx - 1);
				ndx = next;
			}

			return result.ToString();
		}

		public static string ReplaceMarkWithEntityInXml(string xml)
		{
			if (String.IsNullOrEmpty(xml))
				return xml;

			// Only a mark directly after '>', a quote, an apostrophe or '|' is replaced, that is,
			// at the start of element text or an attribute value; $1 keeps the preceding
			// character.
			return System.Text.RegularExpressions.Regex.Replace(xml, "([>\"'\\|])\u200b", "$1"+MarkdownMarkEntities, System.Text.RegularExpressions.RegexOptions.CultureInvariant);
		}
	}
}
