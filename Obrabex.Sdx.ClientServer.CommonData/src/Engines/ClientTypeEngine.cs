/*
 * Decides whether a rule expression matches the calculator's client type by querying a one-field
 * Lucene document built from that type; null means no match, and an empty array means a match with
 * no details.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class ClientTypeEngine : IMatchEngine
    {
        public string Id { get { return @"client"; } }
        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            var opt = context.Calculator.GetCache(@"lu-#client", () => new LOptions(@"A=iwhitespace", false));
            var cache = context.Calculator.GetCache(@"luceneCache", () => new LuceneCache());
            // The iwhitespace analyzer lowercases both the document and the query, so case is
            // ignored.
            bool r = KeywordsEngine.IsMatch(cache, opt, value, @"client", @"ANY " + context.Calculator.ClientType, cancel);
            if (!r)
                return null;
            return new MatchInfo[0];
        }
    }
}
