/*
 * Holds what one scan produces: filename, final score, captures by category, keywords, and
 * optional text and metadata. MatchInfo pairs an engine's normalized match with its original text,
 * and TextRegion describes a slice of a string that proximity chains pass between filters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    /// <summary>
    /// Result of a single file scan.
    /// </summary>
    public class ScoreResult
    {
        public readonly int Score;
        public readonly IReadOnlyDictionary<string, string[]> Captures;
        public readonly string Filename;
        public readonly IReadOnlyCollection<KeyValuePair<string, string>> Metadata;
        public readonly string Text;

        public ScoreResult(string filename, int score, IReadOnlyDictionary<string, string[]> matches, IEnumerable<string> keywords)
            : this(filename, score, matches, keywords, null, null)
        {
        }

        /// <summary>
        /// Keywords compare case-insensitively, and the set can still be changed through this
        /// readonly field.
        /// </summary>
        public readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public ScoreResult(string filename, int score, IReadOnlyDictionary<string, string[]> matches, IEnumerable<string> keywords, string text, IReadOnlyCollection<KeyValuePair<string, string>> metadata)
        {
            Filename = filename;
            Score = score;
            // Null captures become an empty dictionary that ignores case when looking up keys.
            Captures = matches ?? new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // A null keywords sequence makes UnionWith throw ArgumentNullException.
            Keywords.UnionWith(keywords);
            Text = text;
            Metadata = metadata;
        }

        public override string ToString()
        {
            // Uses invariant culture so the score text does not depend on locale.
            return string.Format(CultureInfo.InvariantCulture, "{0}", Score);
        }
    }

    internal struct MatchInfo
    {
        public readonly string Original;
        public readonly string Normalized;

        public MatchInfo(string normalized, string original)
        {
            Normalized = normalized;
            Original = original;
        }
    }

    internal struct TextRegion
    {
        public readonly string Text;
        public readonly int Offset;
        public readonly int Length;

        public TextRegion(string text)
        {
            Text = text;
            Offset = 0;
            // Covers the whole string; a null text throws here.
            Length = text.Length;
        }

        public TextRegion(string text, int start, int length)
        {
            Text = text;
            Offset = start;
            Length = length;
        }

        public override string ToString()
        {
            // Offset and length are not checked when the region is built, so a region outside the
            // text throws only here.
            return Text.Substring(Offset, Length);
        }
    }
}
