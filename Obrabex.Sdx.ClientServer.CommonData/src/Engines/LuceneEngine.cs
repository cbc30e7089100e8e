/*
 * Decides whether a text value matches a file using Lucene queries over its body and/or subject
 * and metadata, and can gather the matching text spans as captures. Match reads options from the
 * hint and searches each enabled field with a searcher from a per-calculation cache. When a field
 * hits and captures or a minimum count are wanted, every text from getTexts is tokenized again and
 * run through highlight. highlight groups the tokens and passes them to MyFormatter, which joins
 * scored groups into spans and hands each span to a predicate in Match. That predicate dedupes and
 * counts the spans and says when to stop. A null result means no match; an array, possibly empty,
 * means a match.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Engines.Highlight;
using Obrabex.Sdx.ClientServer.CommonData.Eval;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class LuceneEngine : IMatchEngine
    {
        public string Id => "lucene";

        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            // Options are cached under a key built from both the capture flag and the hint, so the
            // same hint with a different capture flag parses to its own options object.
            var opt = context.Calculator.GetCache("lu-" + capture + ":" + hint, () => new LOptions(hint, capture));
            var c = context.Calculator.GetCache("luceneCache", () => new LuceneCache());
            // An empty value is treated as no match, but only after both cache entries have been
            // fetched.
            if (string.IsNullOrEmpty(value))
                return null;

            var fields = new List<string>();
            // The MatchLocation flags choose the index fields: Content adds "body", and MetaData
            // adds both "subject" and "metadata".
            if ((opt.MatchLocation & MatchLocation.Content) != 0)
                fields.Add("body");
            if ((opt.MatchLocation & MatchLocation.MetaData) != 0)
            {
                fields.Add("subject");
                fields.Add("metadata");
            }

            if (fields.Count == 0)
                return null;

            // Keys are the normalized capture text, so spans that normalize alike count as one
            // capture; values are the shortened text that is returned.
            var ret = new Dictionary<string, string>();

            var s = c.CreateSearcher(context, proximity, opt.LastBody, opt.Analyzer, cancel);
            bool match = false;
            var matches = 0;
            // When normalization applies to captures, the stored text is the normalized form;
            // otherwise the raw span is stored under its normalized key.
            var alwaysNormalize = opt.Normalization?.ApplyToCaptures ?? false;

            foreach (var field in fields)
            {
                cancel.ThrowIfCancellationRequested();
                var q = c.ParseQuery(opt.Analyzer, value, new[] { field });
                // Only one hit is requested because only TotalHits is used here, to tell whether
                // the field matched at all.
                var searchResults = s.Search(q, 1);
                if (searchResults.TotalHits != 0)
                {
                    match = true;
                    // Spans are only gathered when captures are wanted or more than one occurrence
                    // is needed; otherwise a single hit is enough to match.
                    if (opt.Capture || opt.MinCount > 1)
                    {
                        var scorer = new Highlight.QueryScorer(q, s.IndexReader, field);
                        foreach (var t in getTexts(context, proximity, opt, cancel))
                        {
                            // Returning false from this predicate stops highlighting of the
                            // current text. New distinct spans always raise the count, and repeats
                            // raise it only when Unique is off. For example, with MaxCaptures 2,
                            // MinCount 1 and Capture on, the second distinct span gives a count of
                            // 2 and ret.Count of 2, so it returns false.
                            using (var mfm = new MyFormatter(t.Value, opt.Space, text =>
                            {
                                var captured = text;
                                if (opt.Normalization != null)
                                    captured = opt.Normalization.Process(captured, cancel);
                                if (!ret.ContainsKey(captured))
                                {
                                    ret[captured] = ParseHelper.Ellipsis(alwaysNormalize ? captured : text, opt.MaxCapturelen, "...");
                                    matches++;
                                }
                                else if (!opt.Unique)
                                    matches++;

                                if (matches > opt.MinCount && !opt.Capture)
                                    return false;

                                return ret.Count < opt.MaxCaptures || matches <= opt.MinCount;
                            }))
                            {
                                var analyser = c.GetAnalyzer(opt.Analyzer);
                                var stream = analyser.GetTokenStream(t.Key, t.Value);
                                // Disposing mfm at the end of the using block flushes the last
                                // open span, so the final span also reaches the predicate.
                                highlight(stream, scorer, opt.MaxChars, t.Value, mfm.Highlight, cancel);
                            }
                        }
                    }
                }
            }
            // With MinCount above 1, a hit alone is not enough. For example, with MinCount 2 and
            // only one span counted, the result becomes null.
            if (match && opt.MinCount > 1)
                match = matches >= opt.MinCount;

            // A match with no captures gives an empty array, not null.
            return !match ? null : ret.Select(x => new MatchInfo(x.Key, x.Value)).ToArray();
        }

        /// <summary>
        /// Joins the scored token groups that highlight feeds it into spans of _text, from the
        /// first scored start to the last scored end. A span is sent to the predicate when a large
        /// gap or a sentence break comes before the next group, or when the formatter is disposed.
        /// </summary>
        class MyFormatter : IDisposable
        {
            private readonly int _maxCharacters;
            private readonly string _text;
            private readonly Predicate<string> _dump;
            /// <summary>
            /// A value of -1 in both fields means no span is open.
            /// </summary>
            private int _lastStart = -1;
            private int _lastEnd = -1;

            public MyFormatter(string text, int maxCharacters, Predicate<string> dump)
            {
                _text = text;
                _dump = dump;
                _maxCharacters = maxCharacters;
            }

            /// <summary>
            /// Returns the predicate's answer, or true when no span is open. It always closes the
            /// span, even when the predicate asks to stop.
            /// </summary>
            private bool flush()
            {
                var ret = true;
                if (_lastStart >= 0)
                {
                    ret = _dump(_text.Substring(_lastStart, _lastEnd - _lastStart));
                    _lastStart = -1;
                    _lastEnd = -1;
                }
                return ret;
            }

            public void Dispose() => flush();

            public bool Highlight(TokenGroup tokenGroup)
            {
                // End on gap bigger than max.
                // End on next sentence start.
                if (_lastEnd >= 0 && _maxCharacters > 0)
                {
                    // The span closes when the next group starts more than _maxCharacters after
                    // the last scored end, or when '.', ';' or a line break lies in the gap. For
                    // example, with a limit of 10 and _lastEnd at 20, a group starting at 35
                    // flushes because 35 > 30. With a limit of 0, no split happens here.
                    if (tokenGroup.StartOffset > _lastEnd + _maxCharacters || _text.IndexOfAny(new[] { '.', '\n', '\r', ';' }, _lastEnd, tokenGroup.StartOffset - _lastEnd) > 0)
                    {
                        if (!flush())
                            return false;
                    }
                }
                // Add in any value.
                if (tokenGroup.TotalScore > 0)
                {
                    // Unscored groups neither open nor extend a span; only scored ones move its
                    // end.
                    if (_lastStart < 0)
                        _lastStart = tokenGroup.StartOffset;
                    _lastEnd = tokenGroup.EndOffset;
                }

                return true;
            }
        }

        /// <summary>
        /// Yields (field, text) pairs to highlight: metadata entries first, then the body. Each
        /// text is split into regions by proximity when it is given. When LastBody is set, each
        /// region is also trimmed by RegexEngine.LastBody.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, string>> getTexts(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, EngineOptions options, CancellationToken cancel)
        {
            // Metadata first.
            if ((options.MatchLocation & MatchLocation.MetaData) != 0)
            {
                var md = context.GetMetadata(cancel);

                foreach (var kvp in md)
                {
                    // Entries with a null key or value are skipped.
                    if (kvp.Key == null || kvp.Value == null)
                        continue;
                    IEnumerable<KeyValuePair<string, string>> GetText(string field, string value)
                    {
                        if (proximity == null)
                            yield return new KeyValuePair<string, string>(field, options.LastBody ? RegexEngine.LastBody(new TextRegion(value)).ToString() : value);
                        else
                        {
                            foreach (var region in proximity(value))
                                yield return new KeyValuePair<string, string>(field, (options.LastBody ? RegexEngine.LastBody(region) : region).ToString());
                        }
                    }
                    if (kvp.Key.Equals("subject", StringComparison.OrdinalIgnoreCase))
                    {
                        foreach (var text in GetText("subject", kvp.Value))
                            yield return text;
                    }
                    else
                    {
                        // Metadata other than the subject is flattened to "key: value" with a
                        // lower-case key, under the "metadata" field.
                        foreach (var text in GetText("metadata", kvp.Key.ToLowerInvariant() + ": " + kvp.Value))
                            yield return text;
                    }
                }
            }

            if ((options.MatchLocation & MatchLocation.Content) != 0)
            {
                // A file with no extracted text is treated as empty, so the body is still yielded
                // once when proximity is null.
                var original = context.GetText(cancel) ?? string.Empty;
                if (proximity == null)
                    yield return new KeyValuePair<string, string>("body", options.LastBody ? RegexEngine.LastBody(new TextRegion(original)).ToString() : original);
                else
                {
                    foreach (var region in proximity(original))
                        yield return new KeyValuePair<string, string>("body", (options.LastBody ? RegexEngine.LastBody(region) : region).ToString());
                }
            }
        }

        /// <summary>
        /// Walks the token stream and gathers overlapping tokens into TokenGroups, then passes each
        /// finished group to the highlight predicate. Returns false as soon as the predicate asks
        /// to stop. The loop also ends quietly at maxDocCharsToAnalyze or on cancellation.
        /// </summary>
        private bool highlight(TokenStream tokenStream, QueryScorer fragmentScorer, int maxDocCharsToAnalyze, string text, Predicate<TokenGroup> highlight, CancellationToken cancel)
        {
            var termAtt = tokenStream.AddAttribute<ICharTermAttribute>();
            var offsetAtt = tokenStream.AddAttribute<IOffsetAttribute>();
            // Lucene requires Reset before the first IncrementToken call.
            tokenStream.Reset();

            fragmentScorer.SetMaxDocCharsToAnalyze(maxDocCharsToAnalyze);
            fragmentScorer.StartFragment();
            // The scorer may wrap the stream; the wrapped stream is then the one that is read and
            // disposed.
            var newStream = fragmentScorer.Init(tokenStream);
            if (newStream != null)
                tokenStream = newStream;

            try
            {
                int endOffset;
                var lastEndOffset = 0;
                var tokenGroup = new TokenGroup(tokenStream);

                for (var next = tokenStream.IncrementToken(); next && (offsetAtt.StartOffset < maxDocCharsToAnalyze) && !cancel.IsCancellationRequested; next = tokenStream.IncrementToken())
                {
                    // Offsets past the end of the text mean the stream does not belong to this
                    // text, and reading on would lead to bad substrings later in MyFormatter.
                    if ((offsetAtt.EndOffset > text.Length) || (offsetAtt.StartOffset > text.Length))
                        throw new InvalidOperationException("Token " + termAtt.ToString() + " exceeds length of provided text sized " + text.Length);

                    // A group holds tokens that overlap; the first distinct token closes the
                    // earlier group before the new token is added.
                    if ((tokenGroup.NumTokens > 0) && (tokenGroup.IsDistinct()))
                    {
                        // the current token is distinct from previous tokens -
                        // markup the cached token group info
                        endOffset = tokenGroup.MatchEndOffset;
                        if (!highlight(tokenGroup))
                            return false;
                        lastEndOffset = Math.Max(endOffset, lastEndOffset);
                        tokenGroup.Clear();
                    }

                    // add any scoring to this TokenGroup
                    tokenGroup.AddToken(fragmentScorer.GetTokenScore());
                }

                // if we got any tokens left over - highlight now
                if (tokenGroup.NumTokens > 0)
                {
                    {
                        endOffset = tokenGroup.MatchEndOffset;
                        if (!highlight(tokenGroup))
                            return false;
                        lastEndOffset = Math.Max(lastEndOffset, endOffset);
                    }
                }
            }
            finally
            {
                // The stream is ended and disposed here in every case, and any error while closing
                // it is swallowed so it cannot hide the result or an earlier exception.
                try
                {
                    tokenStream.End();
                    tokenStream.Dispose();
                }
                catch (Exception) { }
            }

            return true;
        }
    }
}
