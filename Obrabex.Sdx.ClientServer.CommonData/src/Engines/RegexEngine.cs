using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Engines.Discovery;
using Obrabex.Sdx.ClientServer.CommonData.Eval;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
	internal abstract class RegexEngine : IMatchEngine
	{
		public abstract string Id { get; }

		public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
		{
			var options = context.Calculator.GetCache<ROptions>("re-" + capture + ":" + hint, () => new ROptions(hint, capture));
			return Match(context, proximity, options, value, cancel);
		}

		internal static TextRegion LastBody(TextRegion tr)
		{
			try
			{
				var reHeader = new Regex("^\\s{0,10}>?\\s{0,10}(From|Von|De|Da)\\s?:", RegexOptions.ExplicitCapture | RegexOptions.Multiline);
				var reEvens = new Regex("\\G>?\\s{0,2}\\w+:", RegexOptions.Singleline);
				var matches = reHeader.Match(tr.Text, tr.Offset, tr.Length);
				while (matches.Success)
				{
					var start = matches.Index;
					while (start < tr.Offset + tr.Length && (tr.Text[start] == '\n' || tr.Text[start] == '\r'))
						start++;

					// Maximum 100 characters of header.
					var min = Math.Max(start - 100, tr.Offset);
					var breaks = 0;
					var stack = new StringBuilder();

					while (--start >= min)
					{
						if (tr.Text[start] == '\n')
						{
							var s = stack.ToString();
							if (!string.IsNullOrWhiteSpace(s)
								&& s.IndexOf("____", StringComparison.Ordinal) < 0
								&& s.IndexOf("----", StringComparison.Ordinal) < 0)
							{
								// A line of text: stop scanning backward.
								break;
							}

							// Count blank and separator lines.
							breaks++;
							stack.Clear();
						}
						else
						{
							stack.Append(tr.Text[start]);
						}
					}

					if (breaks >= 2)
					{
						var end = start + stack.Length + 1;
						if (end > matches.Index) // Don't go beyond the match.
							end = matches.Index;

						// Header is potentially important, look for start of even, which means this is the final header.
						start = tr.Text.IndexOfAny(new[] { '\n' }, matches.Index + matches.Length, tr.Length - (matches.Index + matches.Length - tr.Offset));
						if (start != -1)
						{
							while (start < tr.Offset + tr.Length)
							{
								if (char.IsWhiteSpace(tr.Text[start]))
								{
									start++;
								}
								else if (reEvens.IsMatch(tr.Text, start))
								{
									return new TextRegion(tr.Text, tr.Offset, end - tr.Offset);
								}
								else
								{
									break;
								}
							}
						}
					}

					matches = matches.NextMatch();
				}
			}
			catch
			{
				// Matching can't fail in a non-critical manner.
			}

			return tr;
		}

		protected virtual MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, ROptions options, string value, CancellationToken cancel)
		{
			// If the rule is empty then the rule auto-fails.
			if (string.IsNullOrEmpty(value))
				return null;

			// Compile the regex into a cache.
			var re = context.Calculator.GetCache("regex/" + value + "/" + options.RegexOptions, () => new Regex(value, options.RegexOptions));

			var capture = options.Capture;

			// Whether at least one matching region was found.
			var matched = false;

			// Match output is the unique set of found matching content.
			// "capture" option and "capture" output:
			var output = new Dictionary<string, string>();

			// Store unique capture outputs.
			var hashUnique = new HashSet<string>();
			// Stop processing if all required matches have been found (explicitly ok to process) or if exceeding the maximum number of allowed matches (invalid, return "no matches found").
			var matches = 0;
			var stop = false;

			// Process TextRegion... metadata or content.
			Func<TextRegion, bool> match = (tr) =>
			{
				// Check if we're finished.
				if (stop)
					return false;

				if (options.LastBody)
					tr = LastBody(tr);

				var length = tr.Length;
				if (length > options.MaxChars)
					length = options.MaxChars;

				if (!capture && options.MinCount <= 1 && options.CheckContent == 0)
					return re.Match(tr.Text, tr.Offset, length).Success;

				// Check the number of matches found (only valid if false at the end)!
				var anyMatched = false;

				var alwaysNormalize = options.Normalization?.ApplyToCaptures ?? false;

				for (var m = re.Match(tr.Text, tr.Offset, length); m.Success; m = m.NextMatch())
				{
					// Permit other threads to abort processing.
					cancel.ThrowIfCancellationRequested();

					var unique = m.Value;
					if (options.Normalization != null)
						unique = options.Normalization.Process(m.Value, cancel);

					// Additionally check the found value with any of the conditions required.
					if ((options.CheckContent & CheckContentFlags.Luhn) != 0 && !TextCondition.LuhnCheck(unique.Trim()))
						continue;
					if ((options.CheckContent & CheckContentFlags.Ssn) != 0 && !TextCondition.UsSsnCheck(unique.Trim()))
						continue;
					if ((options.CheckContent & CheckContentFlags.AbaRtn) != 0 && !TextCondition.AbaRtnCheck(unique.Trim()))
						continue;
					if ((options.CheckContent & CheckContentFlags.Vin) != 0 && !TextCondition.VinCheck(unique.Trim()))
						continue;
					if ((options.CheckContent & CheckContentFlags.HibccUdi) != 0 && !TextCondition.HibccUdiCheck(unique.Trim()))
						continue;
					if ((options.CheckContent & CheckContentFlags.Mod11) != 0 && !TextCondition.Mod11Check(unique.Trim()))
						continue;
					if ((options.CheckContent & CheckContentFlags.Uln) != 0 && !TextCondition.UlnCheck(unique.Trim()))
						continue;
					if ((options.CheckContent & CheckContentFlags.Date) != 0)
					{
						DateTime dt;
						if (!DateTime.TryParse(unique.Trim(), out dt) || dt.Year < 1900 || dt.Year > 2050)
							continue;
					}
					if ((options.CheckContent & CheckContentFlags.Email) != 0 && !TextCondition.EmailCheck(unique.Trim()))
						continue;

					// Find unique matched content.
					var captureUnique = !options.Unique || hashUnique.Add(unique);

					// Captured match.
					if (captureUnique)
						matches++;

					// If we have matched more than enough for the scan to pass then stop scanning for more matches.
					// Effectively: stop at number of required matches plus 1 (which gives us sufficient evidence of excess).
					// This essentially a conclusive "fail" test.
					if (options.MinCount <= matches)
					{
						anyMatched = true;
						if (!capture)
						{
							// For callers who are not capturing we are done at this point.
							stop = true;
							break;
						}
					}

					if (capture && captureUnique)
					{
						if (!options.Groups.Any())
						{
							// Unnamed groups only. (all whole match).
							if (!output.ContainsKey(unique))
								output[unique] = ParseHelper.Ellipsis(alwaysNormalize ? unique : m.Value, options.MaxCapturelen, "...");
						}
						else
						{
							// Named groups, or the first unnamed match group (number one).
							foreach (var gname in options.Groups)
							{
								if (m.Groups[gname].Success)
								{
									var captured = m.Groups[gname].Value;
									if (options.Normalization != null)
										captured = options.Normalization.Process(captured, cancel);
									if (!output.ContainsKey(captured))
										output[captured] = ParseHelper.Ellipsis(alwaysNormalize ? captured : m.Groups[gname].Value, options.MaxCapturelen, "...");
								}
							}
						}

						// If we have captured more than enough for the scan to pass then stop scanning for more matches.
						if (options.MaxCaptures > 0 && output.Count >= options.MaxCaptures)
						{
							stop = true;
							break;
						}
					}
				}

				return anyMatched;
			};

			// Support linking to proximity regions...
			Func<string, bool> matchProx = (t) =>
			{
				if (proximity == null)
					return match(new TextRegion(t));

				var anyMatched = false;

				// Iterate over all proximity regions, matching them until the a valid match is found.
				foreach (var prox in proximity(t))
				{
					if (stop)
						break;

					anyMatched = match(prox) || anyMatched;
				}

				return anyMatched;
			};

			if ((options.MatchLocation & MatchLocation.MetaData) == MatchLocation.MetaData)
			{
				var metadata = context.GetMetadata(cancel);
				foreach (var kv in metadata)
					matched = matchProx(kv.Key + ": " + kv.Value) || matched;
			}

			if ((options.MatchLocation & MatchLocation.Content) == MatchLocation.Content)
				matched = matchProx(context.GetText(cancel) ?? string.Empty) || matched;

			// Report no matches.
			if (!matched)
				return null;

			return output
				.Select((x) => new MatchInfo(x.Key, x.Value))
				.ToArray();
		}
	}
}
