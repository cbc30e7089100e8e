/*
 * An engine with an empty-string Id that matches unconditionally, returning an empty array of
 * match details whatever the input.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class EmptyEngine : IMatchEngine
    {
        public string Id { get { return string.Empty; } }
        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            return new MatchInfo[0];
        }
    }
}
