/*
 * Reads regex-engine settings from a hint line: the base class parses the hint, and each key it
 * leaves in Unhandled is compared case-insensitively here to fill the fields below, which keep
 * their defaults when absent.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Obrabex.Sdx.ClientServer.CommonData.Eval;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
	internal class ROptions : EngineOptions
	{
		public readonly CheckContentFlags CheckContent;
		public readonly RegexOptions RegexOptions = RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase;
		public readonly List<string> Groups = new List<string>();
		public readonly int MaxChars = int.MaxValue;

		public ROptions(string hint, bool capture)
			: base(hint, capture)
		{
			// Process the hint line.
			foreach (var kv in Unhandled)
			{
				switch (kv.Key.ToLowerInvariant())
				{
					case "check":
						CheckContent = ParseHelper.ParseEnum(kv.Value, CheckContent);
						break;

					case "maxchars":
						MaxChars = ParseHelper.ParseInt(kv.Value, MaxChars);
						// Negative values are clamped, e.g. -5 becomes 0, so the limit is never
						// below zero.
						if (MaxChars < 0)
							MaxChars = 0;
						break;

					case "regex":
						RegexOptions = ParseHelper.ParseEnum(kv.Value, RegexOptions);
						break;

					case "capture":
						// Splits on commas or semicolons and drops blanks, e.g. "a; b,,c" adds a,
						// b and c.
						Groups.AddRange(kv.Value.Trim().Split(new[] { ',', ';' }).Select(x => x.Trim()).Where(x => x.Length > 0));
						break;
				}
			}
		}
	}
}
