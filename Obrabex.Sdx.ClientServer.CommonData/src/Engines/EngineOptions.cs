/*
 * Parses an engine hint of pipe-separated key=value pairs into match settings. It starts from
 * defaults of content plus metadata locations, 20 captures and 500 characters per capture. Keys
 * are compared ignoring case, and a repeated key overwrites the earlier value. Keys not handled
 * here are kept in Unhandled, in order, for derived option classes such as LOptions to read after
 * this constructor runs.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using System;
using System.Collections.Generic;
using Obrabex.Sdx.ClientServer.CommonData.Eval;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class EngineOptions
    {
        public readonly int MaxCapturelen;
        public readonly int MaxCaptures;
        public readonly MatchLocation MatchLocation;
        public readonly bool Capture;
        public readonly int MinCount;
        public readonly NormalizationInstructions Normalization;
        public readonly bool Unique;
        public readonly bool LastBody;
        public readonly List<KeyValuePair<string, string>> Unhandled = new List<KeyValuePair<string, string>>();

        public EngineOptions(string hint, bool capture)
        {
            MatchLocation = MatchLocation.Content | MatchLocation.MetaData;
            MaxCaptures = 20;
            MaxCapturelen = 500;
            foreach (var kv in ParseHelper.ParseHint(hint))
            {
                switch (kv.Key.ToLowerInvariant())
                {
                    case "min":
                        // A bare "min" or an unparsable value gives 1; without the key MinCount
                        // stays 0.
                        MinCount = ParseHelper.ParseInt(kv.Value, 1);
                        break;

                    case "lastbody":
                        // A bare key with an empty value turns the flag on; "false" or "0" turns
                        // it off.
                        LastBody = ParseHelper.ParseBool(kv.Value, true);
                        break;

                    case "unique":
                        Unique = ParseHelper.ParseBool(kv.Value, true);
                        break;

                    case "norm":
                        Normalization = NormalizationInstructions.Parse(kv.Value);
                        break;

                    case "location":
                        // Names may be joined by commas or spaces, e.g. "Content,MetaData"; an
                        // unparsable value keeps the current setting.
                        MatchLocation = ParseHelper.ParseEnum(kv.Value, MatchLocation);
                        break;

                    case "maxcaptures":
                        int m;
                        // An unparsable value leaves the default of 20 in place.
                        if (!ParseHelper.TryParseInt(kv.Value, out m))
                            break;
                        MaxCaptures = m;
                        break;

                    case "maxcapturelen":
                        MaxCapturelen = ParseHelper.ParseInt(kv.Value, MaxCapturelen);
                        break;

                    default:
                        Unhandled.Add(kv);
                        break;
                }
            }

            Capture = capture;
        }
    }
}
