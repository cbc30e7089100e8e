using System;
using System.Collections.Generic;
using System.Text;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Discovery
{
	internal static class PolicyConditionFactory
	{
		/// <summary>
		/// Create a condition from a line of the form
		/// <c>[not|!] fields[/engine[(options)]] : arg[, arg...]</c>,
		/// e.g. <c>Body/Regex(IgnoreCase) : "\d{4}", "abc"</c> or <c>not Text/Lucene(Standard, 0.5) : secret</c>.
		/// </summary>
		public static PolicyCondition Create(ScoreCalculator calc, string line, IEnumerable<PolicyCondition> previousConditions, TimeSpan regexTimeout)
		{
			var not = false;
			if (line.StartsWith("!"))
			{
				not = true;
				line = line.Substring(1).TrimStart();
			}
			else if (line.StartsWith("not ", StringComparison.OrdinalIgnoreCase))
			{
				not = true;
				line = line.Substring(4).TrimStart();
			}
			var colon = line.IndexOf(':');
			if (colon < 0)
				throw new FormatException("Missing ':' in condition '" + line + "'");
			return new TextCondition(calc, not, line.Substring(0, colon), SplitList(line.Substring(colon + 1)), previousConditions, regexTimeout);
		}

		/// <summary>
		/// Split a comma separated list. Items are trimmed; an item in double quotes keeps
		/// its commas and spaces, and "" within it stands for a quote.
		/// </summary>
		public static string[] SplitList(string list)
		{
			var result = new List<string>();
			var item = new StringBuilder();
			var quoted = false;
			var wasQuoted = false;
			for (int i = 0; i < list.Length; i++)
			{
				var c = list[i];
				if (c == '"' && quoted && i + 1 < list.Length && list[i + 1] == '"')
				{
					item.Append(c);
					i++;
				}
				else if (c == '"')
				{
					if (!quoted)
						item.Clear();
					quoted = !quoted;
					wasQuoted = true;
				}
				else if (c == ',' && !quoted)
				{
					result.Add(wasQuoted ? item.ToString() : item.ToString().Trim());
					item.Clear();
					wasQuoted = false;
				}
				else if (quoted || !wasQuoted)
				{
					item.Append(c);
				}
			}
			result.Add(wasQuoted ? item.ToString() : item.ToString().Trim());
			return result.ToArray();
		}
	}
}
