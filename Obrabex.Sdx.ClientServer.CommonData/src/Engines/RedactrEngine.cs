using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Eval;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
	internal class RedactrEngine : RegexEngine
	{
		public override string Id
		{
			get { return "redactr"; }
		}

		protected override MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, ROptions options, string value, CancellationToken cancel)
		{
			var re = context.Calculator.GetCache("regex/" + value + "/" + options.RegexOptions, () => new Regex(value, options.RegexOptions));

			// Process Unhandled for extended options below, and largely emulate what's done in the base equivalent in RegexEngine.
			var redactChar = 'Z';
			string replace = null;
			foreach (var kv in options.Unhandled)
			{
				switch (kv.Key.ToLowerInvariant())
				{
					case "replace":
						replace = kv.Value;
						break;

					case "delete":
						if (kv.Value != "0")
							replace = "";
						break;

					case "char":
						if (!string.IsNullOrEmpty(kv.Value))
							redactChar = kv.Value[0];
						break;
				}
			}

			if (proximity != null)
			{
				// Special behaviviour for proximity: never replace.
				replace = null;
			}

			// Match output is the unique set of found matching content.
			// "capture" option and "capture" output:
			var output = new Dictionary<string, string>();

			// Optional updated metadata.
			var metadata = new List<KeyValuePair<string, string>>();
			bool changedMetadata = false;

			var alwaysNormalize = options.Normalization?.ApplyToCaptures ?? false;
			// Stop processing if all required matches have been found (explicitly ok to process) or if exceeding the maximum number of allowed matches (invalid, return "no matches found").
			bool stop = false;
			int matches = 0;

			// Inline: common to either metadata or content.
			Func<TextRegion, string> getReplaced = (t) =>
			{
				if (stop)
					return null;

				var match = re.Match(t.Text, t.Offset, t.Length);
				if (!match.Success)
					return null;

				var redacted = new StringBuilder();
				var prev = t.Offset;
				var len = t.Length;
				while (match.Success)
				{
					// Capture match.
					matches++;
					if (options.Capture)
					{
						if (output.Count < options.MaxCaptures)
						{
							var captured = match.Value;
							if (options.Normalization != null)
								captured = options.Normalization.Process(match.Value, cancel);
							if (!output.ContainsKey(captured))
								output[captured] = ParseHelper.Ellipsis(alwaysNormalize ? captured : match.Value, options.MaxCapturelen, "..."); // "..." because it's been redacted so it may be longer than the original capture.
						}

						// If we have captured more than enough for the scan to pass then stop scanning for more matches.
						// Effectively: stop at number of required matches plus 1 (which gives us sufficient evidence of excess).
						// This essentially a conclusive "fail" test.
						if (options.Capture && output.Count > options.MaxCaptures)
						{
							stop = true;
							break;
						}
					}

					redacted.Append(t.Text, prev, match.Index - prev);

					if (replace != null)
						redacted.Append(replace);
					else
						redacted.Append(redactChar, match.Length);

					// Now update the residual unprocessed source.
					var adj = match.Index - prev + match.Length;
					len -= adj;
					prev += adj;

					if (match.Length == 0)
					{
						// Empty match: step past one character so the next match starts further on.
						if (len <= 0)
							break;
						redacted.Append(t.Text[prev]);
						len--;
						prev++;
					}

					match = re.Match(t.Text, prev, len);
				}

				if (len > 0)
					redacted.Append(t.Text, prev, len);

				return redacted.ToString();
			};

			Func<string, string> getReplacedProx = (t) =>
			{
				var source = new TextRegion(t);
				if (proximity == null)
					return getReplaced(source); // Nothing more to do... just process source as is.

				// Most of the time proximity should be defined and we'll not get here.
				// This chunk of code could be much simpler... but there is potential for proximity regions to overlap and to cause redactr to replace overlapping chunks of text.
				// So, we track the offset of the previous end of replaced text and don't process any overlapping proximity region.
				var prev = 0; // Offset from match start.
				var len = t.Length; // The unprocessed length of the source.
				var adjMin = 0; // Any adjacent overlap is calculated from the beginning of the previous match.
				StringBuilder rebuilt = null;

				foreach (var px in proximity(t))
				{
					if (stop)
						break;

					if (px.Offset >= adjMin && px.Offset >= prev)
					{
						// New processed region... calculate the processed substring:
						adjMin = px.Offset;
						var rep = getReplaced(px);
						if (rep != null)
						{
							if (rebuilt == null)
								rebuilt = new StringBuilder();

							// Append the replaced text.
							rebuilt.Append(t, prev, px.Offset - prev);
							rebuilt.Append(rep);

							// Store the end position of the processed text.
							var adj = px.Offset - prev + px.Length;
							len -= adj;
							prev += adj;
						}
					}
				}

				if (rebuilt == null)
					return null;

				// Complete appending of processed content.
				rebuilt.Append(t, prev, len);
				return rebuilt.ToString();
			};

			if ((options.MatchLocation & MatchLocation.MetaData) == MatchLocation.MetaData)
			{
				foreach (var kv in context.GetMetadata(cancel))
				{
					var result = getReplacedProx(kv.Key + ": " + kv.Value);
					if (result == null)
					{
						// Untouched metadata field... keep.
						metadata.Add(kv);
						continue;
					}

					var pair = result.Split(new[] { ':' }, 2);
					if (pair.Length == 2)
					{
						metadata.Add(new KeyValuePair<string, string>(pair[0].Trim(), pair[1].Trim()));
					}
					changedMetadata = true;
				}
			}

			string replacedContent = null;
			if ((options.MatchLocation & MatchLocation.Content) == MatchLocation.Content)
				replacedContent = getReplacedProx(context.GetText(cancel));

			bool changed = false;

			if (matches >= options.MinCount)
			{
				// Safe to write back modifications.
				if (replacedContent != null)
				{
					context.SetText(replacedContent);
					changed = true;
				}

				if (changedMetadata)
				{
					context.SetMetadata(metadata);
					changed = true;
				}
			}

			// Null return values equal "no matches" for external callers so we need to return null in this case.
			if (!changed)
				return null;

			// Return the match info if we changed the data and enough hits were detected.
			return output
				.Select((x) => new MatchInfo(x.Key, x.Value))
				.ToArray();
		}
	}
}
