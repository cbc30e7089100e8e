/*
 * Extends EngineOptions with Lucene settings read from the hint keys the base class left in
 * Unhandled: the analyzer name (key a or analyzer), maxchars and space.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Eval;
using System;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class LOptions : EngineOptions
    {
        public readonly string Analyzer = null;
        /// <summary>
        /// Defaults to 100 × 1024 × 1024; unparsable hint values keep the defaults.
        /// </summary>
        public readonly int MaxChars = 104857600;
        public readonly int Space = 50;

        public LOptions(string hint, bool capture )
            : base(hint, capture)
        {
            foreach (var kv in Unhandled)
            {
                switch (kv.Key.ToLowerInvariant())
                {
                    // For hint "A=iwhitespace" the switch sees "a", and Analyzer becomes
                    // "iwhitespace".
                    case "a":
                    case "analyzer":
                        Analyzer = kv.Value;
                        break;

                    case "maxchars":
                        MaxChars = ParseHelper.ParseInt(kv.Value, MaxChars);
                        break;

                    case "space":
                        Space = ParseHelper.ParseInt(kv.Value, Space);
                        break;
                }
            }
        }
    }
}
