/*
 * Answers a "tika" rule by turning its wildcard value into a case-insensitive, culture-invariant
 * regex, cached in the calculator per value, and testing it against the file's Content-Type
 * metadata. The first matching entry is returned as a single match whose key and value are both
 * the content type; null means no match.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Search;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    /// <summary>
    /// Matches the content type that text extraction reports for the file (metadata "Content-Type")
    /// against a wildcard, e.g. "application/pdf" or "image/*".
    /// </summary>
    internal class TikaEngine : IMatchEngine
    {
        public string Id => "tika";

        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            var re = context.Calculator.GetCache("tika/" + value, () => new Regex(StringWildcardMatchClause.WildcardToRegex(value), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant));
            foreach (var kv in context.GetMetadata(cancel))
            {
                // The key comparison ignores case, so "content-type" also qualifies; null values
                // are skipped before matching.
                if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase) && kv.Value != null && re.IsMatch(kv.Value))
                    return new[] { new MatchInfo(kv.Value, kv.Value) };
            }
            return null;
        }
    }
}
