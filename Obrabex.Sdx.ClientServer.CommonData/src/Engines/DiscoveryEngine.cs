/*
 * Treats the match value as a policy rule script and parses it once per distinct text. It reports
 * a match only when every condition of the rule holds for the current file.
 */
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Engines.Discovery;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class DiscoveryEngine : IMatchEngine
    {
        public string Id { get { return @"discovery"; } }

        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            var rule = getPolicyRule(context, value);
            // Conditions are ANDed: the first failing one returns null, and a rule with no
            // conditions matches.
            foreach (PolicyCondition cond in rule.Conditions)
            {
                bool r = cond.IsMatch(context, cancel);
                if (!r)
                    return null;
            }
            return new MatchInfo[0];
        }

        private PolicyRule getPolicyRule(ScoreFileContext context, string script)
        {
            // The 128-bit Murmur3 hash of the script text, with seed 0, becomes the calculator
            // cache key, so identical scripts share one parsed rule.
            var id = Checksums.Murmur3Hash_128_Unicode(script, 0u);
            return context.Calculator.GetCache(id.ToString(), () => PolicyRule.Parse(context.Calculator, new StringReader(script), context.Calculator.Timeout));
        }
    }
}
