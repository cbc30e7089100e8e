/*
 * Evaluates a Lucene query expression against the file's keyword list, and exposes the underlying
 * in-memory query routine for other engines. Match builds the document "ANY " followed by the
 * keywords joined by spaces. IsMatch indexes that text into a throwaway MemoryIndex and runs the
 * expression, parsed through the shared LuceneCache, against it.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.Core;
using Lucene.Net.Analysis.En;
using Lucene.Net.Search;
using System.Threading;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class KeywordsEngine : IMatchEngine
    {
        public string Id { get { return @"keywords"; } }
        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            // Options are cached per capture flag and hint; for example, hint "A=english" without
            // capture uses key "lu-False:A=english".
            var opt = context.Calculator.GetCache( @"lu-" + capture + @":"+ hint, () => new LOptions(hint, capture));
            var cache = context.Calculator.GetCache(@"luceneCache", () => new LuceneCache());
            bool r = IsMatch(cache, opt, value, @"keyword", @"ANY " + string.Join(@" ", context.Keywords.Select(s=>s).ToArray()), cancel);
            if (!r)
                return null;
            return new MatchInfo[0];

        }

        public static bool IsMatch( LuceneCache cache, LOptions options, string expression, string fieldName, string document, CancellationToken cancel)
        {
            // A null or empty expression never matches, and no index is built.
            if (string.IsNullOrEmpty(expression))
                return false;
            List<string> fields = new List<string>();
            fields.Add(fieldName);
            // Without an analyzer option, document and query are split on whitespace with case
            // kept.
            string af = options.Analyzer ?? "whitespace";
            Analyzer an = cache.GetAnalyzer(af);
            var mi = new Lucene.Net.Index.Memory.MemoryIndex(true);
            mi.AddField(fieldName, document, an);
            var searcher = mi.CreateSearcher();

            foreach (string field in fields)
            {
                cancel.ThrowIfCancellationRequested();
                Query query = cache.ParseQuery(af, expression, new[] { field });
                TopDocs docs = searcher.Search(query, 1);
                // One hit is enough, so the search asks only for the top document.
                if (docs.TotalHits > 0)
                    return true;
            }

            return false;
        }
    }
}
