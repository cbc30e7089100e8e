/*
 * Provides null-tolerant string, regex and wildcard helpers. Regex calls share a five-second
 * timeout, and wildcard lists separated by commas or semicolons, with ! marking exclusions, are
 * checked by ObrabexIdWildcard and turned into one anchored regular expression built from
 * WildcardToRegex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public class TemplateHelper
	{
		readonly TimeSpan _regexTimeout = TimeSpan.FromSeconds(5);
		
		public bool IsEmpty(string text)
		{
			return string.IsNullOrEmpty(text);
		}

		public bool IsSpace(string text)
		{
			return string.IsNullOrWhiteSpace(text);
		}

		public string UrlEncode(string text)
		{
			return text == null ? null : Uri.EscapeDataString(text);
		}

		/// <summary>
		/// Puts concat between every pair of parameters, nulls included as empty text, so Join(",",
		/// "a", null, "b") gives a,,b.
		/// </summary>
		public string Join(string concat, params object[] parameters)
		{
			var result = new StringBuilder();
			bool first = true;
			foreach (var parameter in parameters)
			{
				if (!first)
				{
					result.Append(concat);
				}
				if (parameter != null)
				{
					result.Append(parameter.ToString());
				}
				first = false;
			}

			return result.ToString();
		}

		public string RegexEscape(string text)
		{
			return text == null ? null : Regex.Escape(text);
		}

		public bool RegexIsMatch(string text, string pattern)
		{
			return RegexIsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
		}

		/// <summary>
		/// A pattern counts as valid when a trial match on A neither times out nor throws
		/// ArgumentException; a null pattern returns true because RegexIsMatch returns false for it
		/// without trying.
		/// </summary>
		public bool RegexIsValid(string pattern)
		{
			try
			{
				RegexIsMatch("A", pattern);
				return true;
			}
			catch (RegexMatchTimeoutException)
			{
				return false;
			}
			catch (ArgumentException)
			{
				return false;
			}
		}

		/// <summary>
		/// Treats each line as its own pattern and ignores blank ones, so an empty string counts as
		/// valid.
		/// </summary>
		public bool RegexIsValidMultiple(string pattern)
		{
			if (pattern == null)
			{
				return false;
			}
			foreach (var pat in pattern.Split('\n'))
			{
				if (string.IsNullOrWhiteSpace(pat))
				{
					continue;
				}

				if (!RegexIsValid(pat))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Null text is matched as empty; a null pattern returns false without matching.
		/// </summary>
		public bool RegexIsMatch(string text, string pattern, RegexOptions options)
		{
			if (pattern == null)
			{
				return false;
			}

			return Regex.IsMatch(text ?? string.Empty, pattern, options, _regexTimeout);
		}

		public string HtmlEncode(string text)
		{
			return text == null ? null : System.Net.WebUtility.HtmlEncode(text);
		}

		public bool ValidateWildcard(string wildcard)
		{
			if (wildcard == null)
			{
				return false;
			}

			if (!ObrabexIdWildcard.IsValid(wildcard))
			{
				return false;
			}

			return true;
		}

		public bool ValidateWildcardList(string wildcardList)
		{
			if (wildcardList == null)
			{
				return false;
			}

			foreach (var wildcard in (wildcardList ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var wcs = wildcard.Trim();
				// A leading ! marks an exclusion and is removed before validation, so ! alone
				// passes.
				wcs = wcs.TrimStart('!');
				if (!string.IsNullOrEmpty(wcs) && !ObrabexIdWildcard.IsValid(wcs))
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Each exclusion becomes a lookahead in front of the anchored alternation of inclusions;
		/// for a,!b the result is (?!^b$)^((^a$))$, and with no inclusions the alternation is .* so
		/// everything not excluded matches.
		/// </summary>
		public string WildcardListToRegex(string wildcardList)
		{
			if (wildcardList == null)
			{
				return null;
			}

			var positive = new HashSet<string>();
			var negative = new HashSet<string>();
			foreach (var wildcard in (wildcardList ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var wcs = wildcard.Trim();
				if (string.IsNullOrEmpty(wcs))
				{
					continue;
				}
				if (wcs.StartsWith("!"))
				{
					negative.Add(wcs.Substring(1));
				}
				else
				{
					positive.Add(wcs);
				}
			}

			var result = new StringBuilder();
		
			foreach (var negativeWildcard in negative)
			{
				result.Append("(?!" + WildcardToRegex(negativeWildcard) + ")");
			}
		
			result.Append("^(");
		
			if (positive.Count == 0)
			{
				result.Append(".*");
			}
			else
			{
				var first = true;
				foreach (var positiveWildcard in positive)
				{
					if (!first)
					{
						result.Append("|");
					}
	
					result.Append("(" + WildcardToRegex(positiveWildcard) + ")");
					first = false;
				}
			}
		
			result.Append(")$");
		
			return result.ToString();
		}

		/// <summary>
		/// Collapses runs of * first, maps * to a lazy .*? and ? to one character, and escapes the
		/// listed metacharacters; for example a*.txt becomes ^a.*?\.txt$.
		/// </summary>
		public static string WildcardToRegex(string wildcard)
		{
			if (wildcard == null)
				return null;

			while (wildcard.Contains("**"))
				wildcard = wildcard.Replace("**", "*");

			var sb = new StringBuilder(wildcard.Length);
			sb.Append('^');
			for (var m = 0; m < wildcard.Length; m++)
			{
				switch (wildcard[m])
				{
					case '*':
						sb.Append(".*?");
						continue;
					case '?':
						sb.Append('.');
						continue;
					case '#':
					case '$':
					case '(':
					case ')':
					case '+':
					case '.':
					case '<':
					case '>':
					case '[':
					case '\\':
					case ']':
					case '^':
					case '{':
					case '|':
					case '}':
						sb.Append('\\');
						sb.Append(wildcard[m]);
						continue;
					default:
						sb.Append(wildcard[m]);
						continue;
				}
			}
			sb.Append('$');
			return sb.ToString();
		}
	}
}
