/*
 * Turns analyzer names into Lucene 4.8 analyzers and parses query strings with them, caching both
 * per instance. An optional process-wide query cache is bounded by CacheSize. The class also
 * builds in-memory searchers over a file's body text, subject and other metadata. Only the static
 * cache is guarded by a lock.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.De;
using Lucene.Net.Analysis.En;
using Lucene.Net.Analysis.Nl;
using Lucene.Net.Analysis.Ru;
using Lucene.Net.Analysis.Standard;
using Lucene.Net.Analysis.Util;
using Lucene.Net.Index.Memory;
using Lucene.Net.QueryParsers.Classic;
using Lucene.Net.Search;
using Lucene.Net.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class LuceneCache
    {
        /// <summary>
        /// Names are compared ignoring case, so "English" and "english" share one analyzer.
        /// </summary>
        private readonly Dictionary<string, Analyzer> _an = new Dictionary<string, Analyzer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Parsed queries grouped by the analyzer object resolved for them, then keyed by the
        /// composite id built in ParseQuery.
        /// </summary>
        private readonly Dictionary<Analyzer, Dictionary<string, Query>> _queries = new Dictionary<Analyzer, Dictionary<string, Query>>();

        public static Analyzer CreateLuceneAnalyzer(string analyzerName)
        {
            // Raises the static, process-wide boolean clause limit on every call, affecting all
            // queries rather than only those built here.
            BooleanQuery.MaxClauseCount = 50000;
            CharArraySet customStopWords = null;
            if (string.IsNullOrEmpty(analyzerName))
                analyzerName = @"standard";
            // A "#" suffix supplies custom stop words matched ignoring case. For example,
            // "english#foo,bar" yields an English analyzer that stops foo and bar. With several
            // "#", the first part names the analyzer and the last part lists the words.
            if(analyzerName.Contains('#'))
            {
                var kv = analyzerName.Split('#');
                customStopWords = new CharArraySet(LuceneVersion.LUCENE_48, kv.Last().Split(','), true);
                analyzerName = kv.First();
            }
            // Only standard, stop, english, german, dutch and russian use custom stop words; an
            // unknown name falls back to a standard analyzer without them.
            switch (analyzerName.ToLowerInvariant())
            {
                case @"standard":
                    return new StandardAnalyzer(LuceneVersion.LUCENE_48, customStopWords ?? StandardAnalyzer.STOP_WORDS_SET);

                case @"whitespace":
                    return new WhitespaceAnalyzer(LuceneVersion.LUCENE_48);

                case @"iwhitespace":
                    return new CaseInsensitiveWhitespaceAnalyzer(LuceneVersion.LUCENE_48);

                case @"simple":
                    return new SimpleAnalyzer(LuceneVersion.LUCENE_48);

                case @"keyword":
                    return new KeywordAnalyzer();

                case @"stop":
                    return new StopAnalyzer(LuceneVersion.LUCENE_48, customStopWords ?? StopAnalyzer.ENGLISH_STOP_WORDS_SET);

                case @"english":
                    return new EnglishAnalyzer(LuceneVersion.LUCENE_48, customStopWords ?? EnglishAnalyzer.DefaultStopSet);

                case @"german":
                    return new GermanAnalyzer(LuceneVersion.LUCENE_48, customStopWords ?? GermanAnalyzer.DefaultStopSet);

                case @"dutch":
                    return new DutchAnalyzer(LuceneVersion.LUCENE_48, customStopWords ?? DutchAnalyzer.DefaultStopSet);

                case @"russian":
                    return new RussianAnalyzer(LuceneVersion.LUCENE_48, customStopWords ?? RussianAnalyzer.DefaultStopSet);

                default:
                    return new StandardAnalyzer(LuceneVersion.LUCENE_48);
            }
        }

        /// <summary>
        /// Splits on whitespace like WhitespaceAnalyzer but lowercases each token, so "Windows" in
        /// a document matches "windows" in a query.
        /// </summary>
        private class CaseInsensitiveWhitespaceAnalyzer : Analyzer
        {
            private readonly LuceneVersion _version;

            public CaseInsensitiveWhitespaceAnalyzer(LuceneVersion version)
            {
                _version = version;
            }

            protected override TokenStreamComponents CreateComponents(string fieldName, System.IO.TextReader reader)
            {
                var wst = new WhitespaceTokenizer(_version, reader);
                var lcf = new LowerCaseFilter(_version, wst);
                return new TokenStreamComponents(wst, lcf);
            }
        }

        public Analyzer GetAnalyzer(string analyzerName)
        {
            // A null name is cached under the empty key, separately from "standard", though both
            // build a standard analyzer.
            analyzerName = analyzerName ?? string.Empty;
            Analyzer a;
            if (!_an.TryGetValue(analyzerName, out a))
                _an[analyzerName] = a = CreateLuceneAnalyzer(analyzerName);
            return a;
        }

        private class QueryEntry
        {
            public DateTime LastUsedUtc;
            public Query Query;
        }

        /// <summary>
        /// Shared by every instance and consulted only while CacheSize is above zero.
        /// </summary>
        private static readonly Dictionary<string, QueryEntry> s_staticQueries = new Dictionary<string, QueryEntry>(50);
        public static int CacheSize
        {
            get { return s_cacheSize; }
            // Setting the size, even to the same value, empties the shared cache.
            set
            {
                s_cacheSize = value;
                lock (s_staticQueries)
                    s_staticQueries.Clear();
            }
        }

        /// <summary>
        /// Defaults to 0, which keeps the shared cache off.
        /// </summary>
        private static int s_cacheSize;

        public Query ParseQuery(string analyzerName, string query, string[] fields)
        {
            analyzerName = analyzerName ?? string.Empty;
            Analyzer an = GetAnalyzer(analyzerName);
            Dictionary<string, Query> queries;
            if (!_queries.TryGetValue(an, out queries))
                _queries[an] = queries = new Dictionary<string, Query>();
            // The id covers analyzer name, query text and the fields joined by ";", e.g.
            // "iwhitespace|ANY x||client".
            string id = analyzerName + @"|" + query + @"||" + string.Join(";", fields);
            Query q;
            // Lookup goes from the instance cache to the shared cache, then to a fresh parse.
            // Shared hits are copied into the instance cache and have their last-use time
            // refreshed.
            if (!queries.TryGetValue(id, out q))
            {
                if (CacheSize > 0)
                {
                    lock (s_staticQueries)
                    {
                        QueryEntry qe;
                        if (s_staticQueries.TryGetValue(id, out qe))
                        {
                            qe.LastUsedUtc = DateTime.UtcNow;
                            queries[id] = q = qe.Query;
                        }
                    }
                }
                if (q == null)
                {
                    // With the shared cache on, the parser gets a newly created analyzer of the
                    // same name instead of this instance's one. A syntax error thrown by Parse
                    // propagates, and nothing is cached.
                    var qp = new MultiFieldQueryParser(LuceneVersion.LUCENE_48, fields, CacheSize > 0 ? CreateLuceneAnalyzer(analyzerName) : an);
                    queries[id] = q = qp.Parse(query);
                    if (CacheSize > 0)
                    {
                        lock (s_staticQueries)
                        {
                            s_staticQueries[id] = new QueryEntry { Query = q, LastUsedUtc = DateTime.UtcNow };
                            // Once the count exceeds 1.5 × CacheSize, only the CacheSize / 2 most
                            // recently used entries are kept; with CacheSize 100, the 151st entry
                            // cuts the cache to 50.
                            if (s_staticQueries.Count > CacheSize * 1.5)
                            {
                                foreach (var key in s_staticQueries.OrderByDescending(x => x.Value.LastUsedUtc).Skip(CacheSize / 2).Select(x => x.Key).ToArray())
                                    s_staticQueries.Remove(key);
                            }
                        }
                    }
                }
            }
            return q;
        }

        /// <summary>
        /// Indexes the file text in field body and the metadata value keyed subject, in any case,
        /// in field subject. Every other metadata pair goes in field metadata as "key: value" with
        /// the key lowercased, e.g. "title: Report".
        /// </summary>
        public IndexSearcher CreateSearcher(ScoreFileContext sc, Func<string, IEnumerable<TextRegion>> proximity, bool lastBody, string analyzerName, CancellationToken cancel)
        {
            analyzerName = analyzerName ?? string.Empty;
            Analyzer an = GetAnalyzer(analyzerName);

            Func<MemoryIndex> me = () =>
            {
                var st = System.Diagnostics.Stopwatch.StartNew();
                var mi = new MemoryIndex(true);

                Action<string, string> mf = (field, value) =>
                {
                    // Without proximity, the whole value goes in as one field value, or its
                    // RegexEngine.LastBody region when lastBody is set. With proximity, each
                    // returned region is added as a separate value of the same field.
                    if (proximity == null)
                    {
                        mi.AddField(field, lastBody ? RegexEngine.LastBody(new TextRegion(value)).ToString() : value, an);
                        return;
                    }
                    foreach (TextRegion tr in proximity(value))
                        mi.AddField(field, (lastBody ? RegexEngine.LastBody(tr) : tr).ToString(), an);
                };
                mf(@"body", sc.GetText(cancel));
                foreach (var kv in sc.GetMetadata(cancel))
                {
                    if (kv.Key.ToLowerInvariant() == @"subject")
                        mf(@"subject", kv.Value);
                    else
                        mf(@"metadata", kv.Key.ToLowerInvariant() + @": " + kv.Value);
                }
                if (sc.Calculator.DebugLog != null)
                    sc.Calculator.DebugLog.WriteLine(@"# Lucene index size for '{0}' is {1}. Elapsed: {2} ms", sc.Filename, mi.GetMemorySize(), st.ElapsedMilliseconds);
                return mi;
            };
            // Only the proximity-free index is cached on the file context, keyed by analyzer type,
            // lowercased name and the lastBody flag; with proximity the index is rebuilt on every
            // call.
            return (proximity != null ? me() :  sc.GetCache(@"an:" + an.GetType().FullName + @"|" + analyzerName.ToLowerInvariant() + @"|" + lastBody, me)).CreateSearcher();
        }
    }
}
