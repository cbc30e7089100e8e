/*
 * Scores one file by running an ordered list of rules against it, starting from a score of 0. Each
 * rule can be skipped by its filename, score or size condition; otherwise it runs the match engine
 * registered under its id. Whether the engine matches, does not match or fails picks an action
 * string, which changes the running score or the keyword set, or stops or skips later rules.
 * Proximity rules stack up region filters that the next engine rule receives instead of the whole
 * text. Results are cached by node id, and one stopwatch adds up scan time across calls to enforce
 * an overall time budget.
 */
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.Engines;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    /// <summary>
    /// Options handed to every per-scan ScoreFileContext; the calculator keeps its own copy, so
    /// changes the caller makes later to the object it passed in do not reach the scans.
    /// </summary>
    public class ExtractTextOptions
    {
        /// <summary>
        /// Shallow copy, which is enough here because every field is a value type or a string.
        /// </summary>
        public ExtractTextOptions Clone() => (ExtractTextOptions)this.MemberwiseClone();

        /// <summary>
        /// Include metadata in the extracted text
        /// </summary>
        public bool AddStampMetadata;

        /// <summary>
        /// While suppressClassificationInternals applies to any scenario where we actually do text extraction, this applies when we're generating plaintext versions
        /// </summary>
        public bool SupressClassificationInternals = true;

        /// <summary>
        /// Include image metadata. For example: ${Width:500}
        /// </summary>
        public bool ImageMetadata;

        /// <summary>
        /// Minimum amount of pixels for image OCR to be included
        /// </summary>
        public int ImageMinPixels;

        /// <summary>
        /// Only extract up to X bytes of plain UTF8 or ASCII. Used to terminate early on very large files.
        /// </summary>
        public long MaxLength = -1;

        public string Hints;

        /// <summary>
        /// 100 * 2^20 = 104,857,600 bytes (100 MiB); the constructor uses it when MaxLength is zero
        /// or negative.
        /// </summary>
        public const long DEFAULT_MAX_LENGTH = 100 * (1 << 20);
    }

    /// <summary>
    /// Only GetCache takes a lock; the score cache and the elapsed stopwatch are instance state
    /// that every GetScore call reads and updates.
    /// </summary>
    public class ScoreCalculator : IScoreCalculator
    {
        /// <summary>
        /// Built on first use by GetInstalledEngines or by the first rule that looks up an engine.
        /// Keys ignore case, so a rule naming "lucene" finds an engine whose Id differs only in
        /// case, and an engine with a repeated Id replaces the earlier one.
        /// </summary>
        private readonly Lazy<IDictionary<string, IMatchEngine>> _engines = new Lazy<IDictionary<string, IMatchEngine>>(() =>
        {
            var result = new Dictionary<string, IMatchEngine>(StringComparer.OrdinalIgnoreCase);
            foreach (var engine in new IMatchEngine[]
            {
                // Custom engines
                new EmptyEngine(), new MZEngine(), new TextREngine(), new TikaEngine(), new DiscoveryEngine(), new LuceneEngine(), new KeywordsEngine(), new RedactrEngine(), new SupportedEngine(), new ClientTypeEngine(), new ProximityEngine()
            })
            {
                result[engine.Id] = engine;
            }

            // InstalledEngine is built with the dictionary that already holds the other engines,
            // then added under its own id.
            var installed = new InstalledEngine(result);
            result[installed.Id] = installed;
            return result;
        });

        // score cache
        private readonly IDictionary<uint, ScoreResult> _score = new Dictionary<uint, ScoreResult>();

        // generic cache
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
        /// <summary>
        /// Runs only while GetScore executes, so it keeps adding up across files until
        /// ClearScoreCache or ClearCache resets it; each engine rule compares it with TotalTimeout
        /// before running.
        /// </summary>
        private readonly Stopwatch _totalElapsed = new Stopwatch();
        private readonly List<ScoreRule> _rules;
        private readonly ITextExtraction _textExtractor;
        private readonly bool _plaintextFallback;
        private readonly ExtractTextOptions _options;
        private TimeSpan _totalTimeout;

        /// <summary>
        /// Passes null for totalTimeout and clientType, so the total budget becomes four times the
        /// per-file timeout.
        /// </summary>
        public ScoreCalculator(IEnumerable<ScoreRule> rules, ITextExtraction textExtractor, ExtractTextOptions options, TimeSpan timeout, bool plaintextFallback)
            : this(rules, textExtractor, options, timeout, null, null, plaintextFallback)
        {
        }

        /// <summary>
        /// </summary>
        /// <param name="rules"></param>
        /// <param name="textExtractor">Object use for text extraction. Use NULL to run without text extraction.</param>
        /// <param name="options"></param>
        /// <param name="timeout">Timeout per file</param>
        /// <param name="totalTimeout">Total timeout per ScoreCalculator instance. Defaults to Timeout * 4.</param>
        /// <param name="clientType"></param>
        /// <param name="plaintextFallback">if true, attempt to extract text  e.g. indexable content via TextExtractor if IO is not seekable</param>
        public ScoreCalculator(IEnumerable<ScoreRule> rules, ITextExtraction textExtractor, ExtractTextOptions options, TimeSpan timeout, TimeSpan? totalTimeout, string clientType, bool plaintextFallback)
        {
            // Cloned so that filling in the MaxLength default below never changes the caller's
            // object.
            _options = options?.Clone() ?? new ExtractTextOptions();
            // The field initializer of -1 lands here, so a caller that never set MaxLength gets
            // the 100 MiB cap.
            if (_options.MaxLength <= 0) _options.MaxLength = ExtractTextOptions.DEFAULT_MAX_LENGTH;
            // Engines run through AbortableTask until a caller sets this to false.
            this.ForceTimeouts = true;
            this.Timeout = timeout;
            // For example, a 30 s per-file timeout with no total gives a budget of 120 s for the
            // instance.
            this._totalTimeout = totalTimeout ?? TimeSpan.FromSeconds((this.Timeout.TotalSeconds) * 4);
            // A null extractor is replaced by PlainTextExtractor, so scans still extract text.
            _textExtractor = textExtractor ?? new PlainTextExtractor();
            // A null rule list becomes empty, and every scan then returns score 0 with no
            // captures.
            _rules = new List<ScoreRule>(rules ?? new ScoreRule[0]);
            _plaintextFallback = plaintextFallback;
            this.ClientType = clientType;

            // Set regex cache size to at least total rule count * 5
            if (System.Text.RegularExpressions.Regex.CacheSize < _rules.Count * 5)
                System.Text.RegularExpressions.Regex.CacheSize = _rules.Count * 5; // 15 is the default size
        }

        public string ClientType { get; }

        /// <summary>
        /// When false, the timeout is ignored and engines run synchronously
        /// </summary>
        public bool ForceTimeouts { get; set; }

        public ITextExtraction TextExtractor => _textExtractor;

        /// <summary>
        /// Returns the calculator's own copy, which every later scan passes to its
        /// ScoreFileContext, so changes made through it affect those scans.
        /// </summary>
        public ExtractTextOptions ExtractTextOptions => _options;

        /// <summary>
        /// Logging output stream.
        /// </summary>
        public TextWriter DebugLog { internal get; set; }

        /// <summary>
        /// Maximum execution time for a single file
        /// </summary>
        public TimeSpan Timeout { get; set; }

        /// <summary>
        /// Allows users to set an overall execution limit for all scans of this ScoreCalculator instance.
        /// Default is calculated based on Timeout.
        /// </summary>
        public TimeSpan TotalTimeout
        {
            get => _totalTimeout;
            // The setter takes effect on the next GetScore, which reads the value once when the
            // scan starts.
            set => _totalTimeout = value;
        }

        public TimeSpan TotalElapsed => _totalElapsed.Elapsed;

        /// <summary>
        /// Drops cached scores and restarts the total time budget, but keeps entries stored through
        /// GetCache.
        /// </summary>
        public void ClearScoreCache()
        {
            _score.Clear();
            _totalElapsed.Reset();
        }

        /// <summary>
        /// Resets everything ClearScoreCache does and also empties the generic GetCache store.
        /// </summary>
        public void ClearCache()
        {
            _score.Clear();
            _cache.Clear();
            _totalElapsed.Reset();
        }

        /// <summary>
        /// Set cache size of Lucene stubs globally. Returns the previous value.
        /// </summary>
        /// <param name="cacheSize"></param>
        /// <returns></returns>
        public static int SetGlobalCacheSize(int cacheSize)
        {
            // LuceneCache is static, so this affects every calculator in the process, not only
            // this instance.
            var result = LuceneCache.CacheSize;
            LuceneCache.CacheSize = cacheSize;
            return result;
        }

        /// <summary>
        /// Forces the lazy engine registry to be built; the returned ids include InstalledEngine's.
        /// </summary>
        public string[] GetInstalledEngines()
        {
            var engines = new string[_engines.Value.Keys.Count];
            _engines.Value.Keys.CopyTo(engines, 0);
            return engines;
        }

        #region IScoreCalculator implementation

        /// <summary>
        /// File score calculator
        /// </summary>
        public ScoreResult GetScore(Container.IFileNode file, ScoreCalculationOptions options, CancellationToken cancel)
        {
            // A sentinel node asks for the debug log rather than a score. The log text comes back
            // under the "log" key with score 0, but only when DebugLog is a StringWriter or a
            // TeeWriter that exposes one; otherwise the result is null.
            if (ReferenceEquals(file, ScoreFileList.GetLogNode))
            {
                var sw = this.DebugLog as StringWriter ?? (this.DebugLog as Eval.ActiveDEMHelper.TeeWriter)?.GetStringWriter();
                if (sw != null)
                {
                    var result = new Dictionary<string, string[]>();
                    result["log"] = new string[] { sw.ToString() };
                    // Emptied after reading, so the next log request returns only output written
                    // since this one.
                    sw.GetStringBuilder().Clear();
                    return new ScoreResult(null, 0, result, Array.Empty<string>());
                }
                return null;
            }
            string sourceLocation = null;
            // Extra holds UTF-8 text split on tabs, and the second field is taken as the location
            // only when there are at least three fields: "a\tb\tc" gives "b", while "a\tb" gives
            // null.
            if (file.Extra != null)
            {
                string[] extra = Encoding.UTF8.GetString(file.Extra).Split('\t');
                if (extra.Length > 2)
                    sourceLocation = extra[1]; // location
            }
            // The stream opener is passed on without being called here, so nothing is opened
            // unless the scan asks for content.
            return this.GetScore(file.NodeId, file.Name, sourceLocation, file.LengthUncompressed, () =>
                                     {
                                         var stream = file.FindStream(null);
                                         // If this throws during an engine call, the per-rule
                                         // catch turns it into that rule's OnError action.
                                         if (stream == null)
                                             throw new FileNotFoundException("Cannot find file ", file.Name);
                                         // A null stream from Open becomes Stream.Null, so engines
                                         // see empty content rather than null.
                                         return stream.Open(null, false) ?? Stream.Null;
                                     }, options, cancel);
        }
        #endregion

        /// <summary>
        /// Should be used from GetScore only! options allow optional caching control.
        /// </summary>
        /// <param name="file"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        public ScoreResult GetScore(uint nodeId, string name, string sourceLocation, long? length, Func<Stream> openDefaultStream, ScoreCalculationOptions options, CancellationToken cancel)
        {
            // A cache hit returns before the stopwatch starts, so cached answers use none of the
            // total time budget.
            if (options.HasFlag(ScoreCalculationOptions.AllowCached) && _score.TryGetValue(nodeId, out var score))
                return score;
            var capture = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            // CachedOnly never scans: after a cache miss the caller gets null.
            if (options.HasFlag(ScoreCalculationOptions.CachedOnly))
            {
                return null;
            }
            try
            {
                // Maps each category to normalized match -> original match, so repeated hits of
                // the same normalized value are kept once.
                var extraCapture = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

                // Set by a "skip N" action; each following rule uses up one unit without checking
                // its conditions.
                var skip = 0;
                int currentScore = 0;
                var sw = Stopwatch.StartNew();
                this.DebugLog?.WriteLine("Starting scan of '{0}'. Initial score=0. ClientType={1}. Timeout: {2}. TotalTimeLeft: {3}",
                    name, this.ClientType, this.Timeout, this.TotalTimeout - _totalElapsed.Elapsed);

                // Holds the file context for this scan only, including the keyword set that
                // actions add to and remove from.
                var sc = new ScoreFileContext(this, name, length, openDefaultStream, _textExtractor, _options, _plaintextFallback);

                // Paired with Stop in the outer finally, so the time is counted even when the scan
                // throws.
                _totalElapsed.Start();
                TimeSpan totalTimeout = TotalTimeout;
                // With no rules the score stays 0 and no engine, task or proximity chain is set
                // up.
                if (_rules.Count > 0)
                {
                    // One AbortableTask serves every engine call for this file and is disposed
                    // once the rule loop ends.
                    using (var task = new AbortableTask<MatchInfo[]>(Timeout, "DlpScore('" + name + "')"))
                    {
                        int n = 0;
                        // Filters from consecutive proximity rules, in rule order. The next engine
                        // rule that runs receives them chained together, and the inner finally
                        // then clears the list.
                        List<Func<TextRegion, IEnumerable<TextRegion>>> prox = new List<Func<TextRegion, IEnumerable<TextRegion>>>();
                        // Created once on first need; it reads prox at the time it is called, so
                        // it still works after the list is cleared and refilled.
                        Func<string, IEnumerable<TextRegion>> proximityChain = null;

                        // Passes a region through filter index, then feeds each region it yields
                        // into the next filter, and yields only what the last filter produces.
                        // With filters [A, B], the text goes through A, and every region A yields
                        // goes through B. Evaluation is lazy, so the engine that enumerates it
                        // drives the work.
                        IEnumerable<TextRegion> ChainRegions(TextRegion text, int index)
                        {
                            foreach (var next in prox[index](text))
                            {
                                if (index == prox.Count - 1)
                                {
                                    yield return next;
                                }
                                else
                                {
                                    foreach (var nested in ChainRegions(next, index + 1))
                                        yield return nested;
                                }
                            }
                        }

                        // Wraps the whole text as one region starting at offset 0.
                        IEnumerable<TextRegion> StartChain(string text)
                        {
                            return ChainRegions(new TextRegion(text), 0);
                        }

                        // Rules run in list order, and the score built by earlier rules is what
                        // later ScoreRange conditions test.
                        foreach (var r in _rules)
                        {
                            ++n;
                            // For example, a "skip 2" action on rule 3 means rules 4 and 5 are
                            // passed over without running.
                            if (skip > 0)
                            {
                                this.DebugLog?.WriteLine("  #{0}. Skipping.", n);
                                --skip;
                                continue;
                            }
                            string actionType;
                            try
                            {
                                // Check if rule conditions are satisfied. If not, simply go to the next rule.
                                if (!string.IsNullOrEmpty(r.FileRegexp))
                                {
                                    // verify that file name matches simple expression
                                    if (!Regex.IsMatch(CryptoUtil.Asciify(name, int.MaxValue), r.FileRegexp, RegexOptions.IgnoreCase))
                                    {
                                        // A failed condition just moves on to the next rule: none
                                        // of its actions run, the skip counter is untouched, and
                                        // pending proximity filters stay for a later engine.
                                        this.DebugLog?.WriteLine("  #{0}. Skipping: filename regexp does not match.", n);
                                        // Not match, skip
                                        continue;
                                    }
                                }

                                // The range is parsed again for every rule, and both bounds are
                                // inclusive: a score equal to min or max passes.
                                if (!string.IsNullOrEmpty(r.ScoreRange))
                                {
                                    // verify that current score is within range
                                    Eval.ParseHelper.RangeParse(r.ScoreRange, Int32.MinValue, out int min, out int max);
                                    if (currentScore < min || currentScore > max)
                                    {
                                        // Not match, skip
                                        this.DebugLog?.WriteLine("  #{0}. Skipping: score range [{1}..{2}] does not match current score of {3}.", n, min, max, currentScore);
                                        continue;
                                    }
                                }

                                // When the length is unknown the size condition is ignored and the
                                // rule runs.
                                if (!string.IsNullOrEmpty(r.SizeRange) && length.HasValue)
                                {
                                    // verify that file size is within range
                                    var currentSizeKb = (int)(length.Value / 1024);
                                    // The size is compared in whole KB, rounded down, so a
                                    // 2047-byte file counts as 1 KB.
                                    Eval.ParseHelper.RangeParse(r.SizeRange, Int32.MinValue, out int minSizeKb, out int maxSizeKb);
                                    if (currentSizeKb < minSizeKb || currentSizeKb > maxSizeKb)
                                    {
                                        // Not match, skip
                                        this.DebugLog?.WriteLine("  #{0}. Skipping: size range [{1}..{2}] does not match current file size of {3} KB.", n, minSizeKb, maxSizeKb, currentSizeKb);
                                        continue;
                                    }
                                }

                                // A null Engine is looked up as the empty string; an id that is
                                // not registered leads to OnError without calling any engine.
                                if (!_engines.Value.TryGetValue(r.Engine ?? string.Empty, out var engine))
                                {
                                    this.DebugLog?.WriteLine("  #{0}. Error. Engine '{1}' is not installed. ", n, r.Engine);
                                    actionType = r.OnError;
                                }
                                else if (_totalElapsed.Elapsed > totalTimeout)
                                {
                                    // The budget is checked only before an engine starts, so a
                                    // running engine is not cut off by it. Because the elapsed
                                    // time carries over between files, later scans fail this check
                                    // at once until a cache clear resets it.
                                    this.DebugLog?.WriteLine("  #{0}. Error. Total timeout {1} reached", n, totalTimeout);
                                    actionType = r.OnError;
                                }
                                else
                                {
                                    var swengine = Stopwatch.StartNew();
                                    Func<string, IEnumerable<TextRegion>> proximity = null;
                                    // A proximity rule adds its filter to the chain and still
                                    // calls Match below, but its matches are never captured into a
                                    // category.
                                    if (engine is ProximityEngine proxEngine)
                                    {
                                        prox.Add(proxEngine.GetContentFunc(sc.Calculator, r.Hint, (r.Value ?? string.Empty).Trim(), cancel));
                                    }
                                    else if (prox.Count > 0)
                                    {
                                        // Any non-proximity engine that follows pending proximity
                                        // rules gets the chained regions instead of null.
                                        proximity = proximityChain ?? (proximityChain = StartChain);
                                    }

                                    try
                                    {
                                        MatchInfo[] res = null;
                                        // With ForceTimeouts off, Match runs on this thread with
                                        // no timeout.
                                        if (!ForceTimeouts)
                                        {
                                            res = engine.Match(sc, proximity, r.Hint, (r.Value ?? string.Empty).Trim(), !string.IsNullOrEmpty(r.Category), cancel);
                                        }
                                        else
                                        {
                                            // Any exception from this call reaches the per-rule
                                            // catch and selects OnError.
                                            res = task.Run(tm => engine.Match(sc, proximity, r.Hint, (r.Value ?? string.Empty).Trim(), !string.IsNullOrEmpty(r.Category), cancel));
                                        }
                                        // Only null means no match; an empty array still counts as
                                        // a match and selects OnMatch.
                                        actionType = res != null ? r.OnMatch : r.OnNotMatch;
                                        if (!string.IsNullOrEmpty(r.Category) && res != null && !(engine is ProximityEngine))
                                        {
                                            // A category list such as "PII; #ids" is split on ';',
                                            // '|' or ',' and trimmed, giving "PII" and "#ids".
                                            foreach (var category in r.Category.Split(';', '|', ',').Select(x => x.Trim()))
                                            {
                                                if (!string.IsNullOrEmpty(category))
                                                {
                                                    if (!extraCapture.TryGetValue(category, out var normalized))
                                                    {
                                                        extraCapture[category] = normalized = new Dictionary<string, string>();
                                                    }
                                                    foreach (var mi in res)
                                                    {
                                                        // Originals are cut to 1000 characters with "..."
                                                        // added, which keeps captures and logs bounded.
                                                        var origValue = Eval.ParseHelper.Ellipsis(mi.Original, 1000, "...");
                                                        // For a given normalized value the first original
                                                        // seen is kept.
                                                        if (!normalized.ContainsKey(mi.Normalized))
                                                            normalized[mi.Normalized] = origValue;
                                                        // The check comes after the insert, so one rule
                                                        // stops at 101 entries, and each later matching rule
                                                        // can still add at most one more.
                                                        if (normalized.Count > 100)
                                                            break;
                                                    }

                                                }
                                            }
                                        }

                                        this.DebugLog?.WriteLine("  #{0}. Engine '{1}' executed successfully. Scan Result: {2}. Elapsed: {3}ms", n, r.Engine, res == null ? "NOTMATCH" : $"MATCH[{res.Length}]", swengine.ElapsedMilliseconds);
                                        if (res != null)
                                        {
                                            foreach (var match in res)
                                                this.DebugLog?.WriteLine("  #{0}. [{1}]", n, match.Original.Replace("\n", "\\n").Replace("\r", "\\r"));
                                        }
                                    }
                                    finally
                                    {
                                        swengine.Stop();
                                        // Filters are cleared after every non-proximity engine
                                        // call, even a failed one, so a chain applies only to the
                                        // first engine that follows it.
                                        if (!(engine is ProximityEngine))
                                        {
                                            prox.Clear();
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // On error execute on-error rule
                                this.DebugLog?.WriteLine("  #{0}. Error. Exception '{1}' ", n, ex.Message);
                                // This also covers bad conditions, such as an invalid FileRegexp
                                // or ScoreRange, which select OnError too.
                                actionType = r.OnError;
                            }
                            var currentScore2 = currentScore;
                            bool stop = false;
                            // A null or empty action leaves both the score and the keywords
                            // unchanged.
                            if (!string.IsNullOrEmpty(actionType))
                            {
                                this.DebugLog?.WriteLine("  #{0}. Executing action '{1}' ", n, actionType);
                                // Parts separated by ';' are applied left to right. "+N" adds,
                                // "-N" subtracts, "&N" or "@N" ANDs, "|N" ORs, "~N" clears bits,
                                // "^N" XORs, and "*N" or a bare N sets the score; "stop" and
                                // "skipN" control the flow. Starting from 3, "+10;&12" gives 13,
                                // then 13 & 12 = 12.
                                var parts = actionType.Split(';');
                                int result;
                                foreach (string part in parts)
                                {
                                    var a = part.Trim();
                                    if (string.IsNullOrEmpty(a)) continue;
                                    // When the text after '+' is not a number it is added as a
                                    // keyword: "+5" adds 5 to the score, while "+Secret" adds the
                                    // keyword "Secret".
                                    if (a[0] == '+')
                                    {
                                        var str = a.Substring(1).Trim();
                                        if (Eval.ParseHelper.TryParseInt(str, out result))
                                            currentScore += result;
                                        else
                                        {
                                            sc.Keywords.Add(str);
                                        }
                                    }
                                    else if (a[0] == '-')
                                    {
                                        // A non-numeric value removes keywords instead: with '*'
                                        // or '?' it removes every keyword matching the pattern,
                                        // otherwise just the exact keyword.
                                        var str = a.Substring(1);
                                        if (Eval.ParseHelper.TryParseInt(str, out result))
                                            currentScore -= result;
                                        else if (str.Contains('*') || str.Contains('?'))
                                        {
                                            // A wildcard such as "conf*" becomes a
                                            // case-insensitive regex tested against each keyword.
                                            var regex = new Regex(Search.StringWildcardMatchClause.WildcardToRegex(str), RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
                                            sc.Keywords.RemoveWhere(x => regex.IsMatch(x));
                                        }
                                        else
                                            sc.Keywords.Remove(str.Trim());
                                    }
                                    else if ((a[0] == '@' || a[0] == '&') && Eval.ParseHelper.TryParseInt(a.Substring(1), out result))
                                        currentScore &= result;
                                    else if (a[0] == '|' && Eval.ParseHelper.TryParseInt(a.Substring(1), out result))
                                        currentScore |= result;
                                    else if (a[0] == '~' && Eval.ParseHelper.TryParseInt(a.Substring(1), out result))
                                        currentScore &= ~result;
                                    else if (a[0] == '^' && Eval.ParseHelper.TryParseInt(a.Substring(1), out result))
                                        currentScore ^= result;
                                    else if (a[0] == '*' && Eval.ParseHelper.TryParseInt(a.Substring(1), out result))
                                        currentScore = result;
                                    else if (Eval.ParseHelper.TryParseInt(a, out result))
                                        currentScore = result;
                                    else if (a.Equals("stop", StringComparison.OrdinalIgnoreCase))
                                    {
                                        this.DebugLog?.WriteLine("  #{0}. Stop executing rules.", n);
                                        // Parts after "stop" in the same action are not applied,
                                        // and no later rule runs.
                                        stop = true;
                                        break;
                                    }
                                    else if (a.StartsWith("skip", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Accepts "skip=2", "skip:2" or "skip 2"; a later skip
                                        // action replaces the count instead of adding to it.
                                        Eval.ParseHelper.TryParseInt(a.Substring("skip".Length).Trim('=', ':', ' '), out skip);
                                        this.DebugLog?.WriteLine("  #{0}. Skip {1} next rules", n, skip);
                                    }
                                }
                            }
                            // Stopping still builds and caches the result from the score reached
                            // so far.
                            if (stop)
                                break;
                            if (this.DebugLog != null && currentScore2 != currentScore)
                                this.DebugLog.WriteLine("  #{0}. Set score to {1}", n, currentScore);
                        }
                    }
                }

                // Final score
                this.DebugLog?.WriteLine("  Final file score: {0}. Total elapsed: {1}ms", currentScore, sw.ElapsedMilliseconds);
                // For a category whose name starts with '#' the normalized values are reported;
                // other categories report the truncated originals.
                if (extraCapture.Count > 0)
                {
                    foreach (var item in extraCapture)
                    {
                        if (item.Key.StartsWith("#"))
                            capture[item.Key] = item.Value.Keys.ToArray();
                        else
                            capture[item.Key] = item.Value.Values.ToArray();
                    }
                }
                // Text and metadata are fetched only when their flags are set, which can trigger
                // extraction after all rules have run.
                score = new ScoreResult(name, currentScore, capture, sc.Keywords,
                    options.HasFlag(ScoreCalculationOptions.IncludeText) ? sc.GetText(cancel) : null,
                    options.HasFlag(ScoreCalculationOptions.IncludeMetadata) ? sc.GetMetadata(cancel) : null);
                // Stored whether or not AllowCached was requested, replacing any earlier result
                // for this node id; an exception thrown before this point leaves the cache
                // unchanged.
                _score[nodeId] = score;
                return score;
            }
            finally
            {
                _totalElapsed.Stop();
            }
        }

        /// <summary>
        /// Get a cached value if it exists, otherwise create it. 
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        internal T GetCache<T>(string key, Func<T> defaultValue = null)
        {
            // The factory runs inside the lock, so concurrent callers get a single value per key.
            // With no factory, default(T) is stored and returned from then on, even to later calls
            // that pass a factory; a value stored under a different type makes the cast throw.
            object obj;
            lock (_cache)
            {
                if (!_cache.TryGetValue(key, out obj))
                {
                    _cache[key] = obj = defaultValue != null ? defaultValue() : default(T);
                }
            }
            return (T)obj;
        }

        /// <summary>
        /// A null prefix empties the store; otherwise keys are copied first so that entries can be
        /// removed while looping.
        /// </summary>
        internal void ClearCache(string keyPrefix)
        {
            if (keyPrefix == null)
            {
                _cache.Clear();
                return;
            }
            foreach (var it in _cache.Keys.ToArray())
            {
                if (it.StartsWith(keyPrefix))
                    _cache.Remove(it);
            }
        }
    }
}
