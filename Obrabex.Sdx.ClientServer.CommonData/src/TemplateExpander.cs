/*
 * Expands [[name]] placeholders in text from a name-to-value table, case-insensitive by default,
 * with optional defaults and value mappings. The static Expand does the scanning and asks a
 * callback for each placeholder, while the instance Expand and ExpandHtml feed it GetReplacement
 * and escape the result for Markdown or HTML.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	public class TemplateExpander : Dictionary<string, string>
	{
		public TemplateExpander() : this(StringComparer.OrdinalIgnoreCase)
		{
		}

		public TemplateExpander(StringComparer comparer) : base(comparer)
		{
		}

		public TemplateExpander(IDictionary<string, string> dictionary) : base(dictionary)
		{
		}

		/// <summary>
		/// Splits at the first ? or :, so name:none yields the value of name, or none when that is
		/// empty, and kind?a:Alpha|Other maps a value of a to Alpha and anything else to Other; a
		/// pair without a colon acts as the fallback, and with no fallback the value itself is
		/// returned.
		/// </summary>
		protected virtual string GetReplacement(string e)
		{
			var variable = e ?? string.Empty;
			var elseClause = string.Empty;

			var p = variable.IndexOfAny(new[] {'?', ':'});
			char operation = ' ';

			if (p != -1)
			{
				variable = e.Substring(0, p);
				elseClause = e.Substring(p + 1);
				operation = e[p];
			}

			TryGetValue(variable, out var value);
			value = value ?? string.Empty;
			switch (operation)
			{
				case ':': // %var:else%
					if (!string.IsNullOrEmpty(value))
					{
						return value;
					}
					return elseClause;

				case '?':
					foreach (var pair in elseClause.Split('|'))
					{
						var kvp = pair.Split(new[] {':'}, 2);
						if (kvp.Length == 1)
						{
							return kvp[0];
						}
						if (Comparer.Equals(value, kvp[0]))
						{
							return kvp[1];
						}
					}
					return value;
				default:
					return value;
			}
		}

		public delegate string ExpandFunc(string var);
		public static string Expand(string template, ExpandFunc expandFunc)
		{
			if (template == null)
			{
				return null;
			}

			// With {{...}} blocks present, each block is dropped entirely when its expanded text
			// starts with #, while text outside blocks is expanded as usual.
			if (template.Contains("{{") && template.Contains("}}"))
			{
				return Regex.Replace(template, @"(.*?)(?:\{\{(.*?)\}\}|\z)",
					e => {
						var text1 = Regex.Replace(e.Groups[1].Value, @"\[\[([^\]]+)\]\]", e2 => expandFunc(e2.Groups[1].Value) ?? e2.Value);

						var text2 = Regex.Replace(e.Groups[2].Value, @"\[\[([^\]]+)\]\]", e2 => expandFunc(e2.Groups[1].Value) ?? e2.Value);

						if (text2.StartsWith("#"))
						{
							return text1; // Comment
						}
						return text1 + text2; // Sentence
					}, RegexOptions.Singleline);
			}

			// A callback returning null leaves the placeholder text as written.
			var result = Regex.Replace(template, @"\[\[([^\]]+)\]\]", e => expandFunc(e.Groups[1].Value) ?? e.Value);

			return result;
		}

		public string Expand(string template)
		{
			var markdown = MarkdownHelper.HasMarkdownMark(template);

			return Expand(template, v => {
				var replacement = GetReplacement(v);
				if (!markdown)
				{
					return replacement;
				}
				return MarkdownHelper.MarkdownEscape(replacement, false);
			});
		}

		public static string EscapeHtml(string x)
		{
			if (string.IsNullOrEmpty(x))
			{
				return x;
			}

			return WebUtility.HtmlEncode(x).Replace("\n", "<br />");
		}

		public string ExpandHtml(string template)
		{
			return Expand(template, e => EscapeHtml(GetReplacement(e) ?? string.Empty));
		}
	}
}
