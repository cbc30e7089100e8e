/*
 * Matches when the value is a key in the engine dictionary supplied at construction, so a rule can
 * test whether an engine Id is registered. The dictionary's own comparer decides key equality.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.Threading;
using System.IO.Compression;
using Obrabex.Sdx.ClientServer.CommonData.Eval;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class InstalledEngine : IMatchEngine
    {
        internal InstalledEngine(IDictionary<string, IMatchEngine> engines)
        {
            // The dictionary is kept by reference, not copied.
            _engines = engines;
        }

        private readonly IDictionary<string, IMatchEngine> _engines;

        public string Id { get { return @"installed"; } }
        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            if (!_engines.ContainsKey(value))
                return null;
            return new MatchInfo[0];
        }
    }
}
