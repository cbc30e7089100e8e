using System;
using System.Collections.Generic;
using System.Linq;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
	internal class ProximityEngine : IMatchEngine
	{
		public string Id
		{
			get { return "proximity"; }
		}

		public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, System.Threading.CancellationToken cancel)
		{
			// Proximity regions are produced through GetContentFunc instead.
			return Array.Empty<MatchInfo>();
		}

		public Func<TextRegion, IEnumerable<TextRegion>> GetContentFunc(ScoreCalculator calculator, string hint, string value, System.Threading.CancellationToken cancel)
		{
			var options = calculator.GetCache("px-" + hint, () => new POptions(hint));
			var re = calculator.GetCache("regex/" + value + "/" + options.RegexOptions, () => new System.Text.RegularExpressions.Regex(value, options.RegexOptions));

			// This function goes through the source, finding all instances of the given regular expression, according to the given options, and then returns the defined external proximity (EP) regions.
			return (source) => GetRegions(source, options, re, cancel);
		}

		private static IEnumerable<TextRegion> FindMatches(TextRegion source, POptions options, System.Text.RegularExpressions.Regex re, System.Threading.CancellationToken cancel)
		{
			var matched = false;
			for (var match = re.Match(source.Text, source.Offset, Math.Min(source.Length, options.MaxChars)); match.Success; match = match.NextMatch())
			{
				matched = true;

				cancel.ThrowIfCancellationRequested();

				if (options.Groups.Count > 0)
				{
					// The option "capture" has been used to specify specific groups.
					foreach (var region in options.Groups.Select(x => match.Groups[x]).Where(x => x.Success).OrderBy(x => x.Index).Select(x => new TextRegion(source.Text, x.Index, x.Length)).ToArray())
						yield return region;
				}
				else
				{
					// The whole match is returned.
					yield return new TextRegion(source.Text, match.Index, match.Length);
				}
			}

			if (!matched)
			{
				// No matches were found in this region...

				switch (options.NoMatch)
				{
					case NoMatchBehaviour.All:
						// The full region is returned.
						yield return source;
						break;

					case NoMatchBehaviour.Beginning:
						// The beginning of the region is returned (as a zero-length region).
						yield return new TextRegion(source.Text, source.Offset, 0);
						break;

					case NoMatchBehaviour.End:
						// The end of the region is returned (as a zero-length region).
						yield return new TextRegion(source.Text, source.Offset + source.Length, 0);
						break;

					case NoMatchBehaviour.None:
					default:
						// Nothing is returned.
						break;
				}
			}
		}

		private static IEnumerable<TextRegion> GetRegions(TextRegion source, POptions options, System.Text.RegularExpressions.Regex re, System.Threading.CancellationToken cancel)
		{
			// Iterate over the found matches, taking into account the rest of the options, to determine the EP regions to be returned...
			foreach (var matchRaw in FindMatches(source, options, re, cancel))
			{
				long start = matchRaw.Offset;
				long end = matchRaw.Offset + matchRaw.Length;

				if (options.RangeStart.HasValue && options.RangeEnd.HasValue && options.RangeStart == options.RangeEnd)
				{
					// Special shortcut case: if start and end are the same and defined then it can be handled a bit more directly and efficiently.
					// Exclusions:
					// * Start and End need to be defined, else an open range is being handled... for which rules may be applied.
					if (options.RangeStart < 0)
					{
						end = start;
						start += options.RangeStart.Value;
					}
					else
					{
						start = end;
						end += options.RangeStart.Value;
					}
				}
				else
				{
					if (options.RangeStart.HasValue)
					{
						if (options.RangeStart < 0)
						{
							// Before the match.
							start = matchRaw.Offset + options.RangeStart.Value;
						}
						else
						{
							// After the match.
							start = matchRaw.Offset + matchRaw.Length + options.RangeStart.Value;
						}
					}

					if (options.RangeEnd.HasValue)
					{
						if (options.RangeEnd < 0)
						{
							// Before the match.
							end = matchRaw.Offset + options.RangeEnd.Value;
						}
						else
						{
							// After the match.
							end = matchRaw.Offset + matchRaw.Length + options.RangeEnd.Value;
						}
					}
				}

				if (options.Bounded)
				{
					// Clamp the ranges to the source's borders.

					if (start < source.Offset)
						start = source.Offset;

					if (start > source.Offset + source.Length)
						start = source.Offset + source.Length;

					if (end > source.Offset + source.Length)
						end = source.Offset + source.Length;
				}
				else
				{
					// Regions can exceed the source's borders.

					if (start < 0)
						start = 0;

					if (start > source.Text.Length)
						start = source.Text.Length;

					if (end > source.Text.Length)
						end = source.Text.Length;
				}

				// End needs to be greater than or equal to start.
				if (end < start)
					end = start;

				if (!options.Exact)
				{
					// If the found bounds fall between characters, decide whether to push the region's start forward or its end backward (in an attempt to appropriately respect word boundaries).

					if (start > 0 && char.IsLetterOrDigit(source.Text[(int)start - 1]))
					{
						if (options.RangeStart < 0)
						{
							// The start of the range is open-ended, scanning backward.
							while (start < end && start < matchRaw.Offset && char.IsLetterOrDigit(source.Text[(int)start]))
								start++;
						}
						else if (options.RangeStart > 0)
						{
							// The start of the range is non-existent (before the match) and start can be moved too, scanning forward.
							while (start < end && char.IsLetterOrDigit(source.Text[(int)start]))
								start++;
						}
					}

					if (end < source.Text.Length && char.IsLetterOrDigit(source.Text[(int)end]))
					{
						if (options.RangeEnd < 0)
						{
							// The end of the range is non-existent (before the match) and end can be moved too, scanning backward.
							while (start < end - 1 && char.IsLetterOrDigit(source.Text[(int)end - 1]))
								end--;
						}
						else if (options.RangeEnd > 0)
						{
							// The end of the range is open-ended, scanning forward.
							var matchEnd = matchRaw.Offset + matchRaw.Length;
							while (start < end && end > matchEnd && char.IsLetterOrDigit(source.Text[(int)end - 1]))
								end--;
						}
					}
				}

				yield return new TextRegion(source.Text, (int)start, (int)(end - start));
			}
		}
	}
}
