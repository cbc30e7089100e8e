/*
 * Adds regex-style options for nomatch, range, exact and bound to those ROptions parses from the
 * hint, with capture always off. Only the entries that the base leaves in Unhandled are read, and
 * their keys are matched without regard to case. Unknown keys are ignored. A repeated key
 * overwrites the earlier value.
 */
using Obrabex.Sdx.ClientServer.CommonData.Eval;
using System;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class POptions : ROptions
    {
        public readonly int? RangeStart;
        public readonly int? RangeEnd;
        public readonly bool Exact;
        public readonly bool Bounded;
        public readonly NoMatchBehaviour NoMatch;

        public POptions(string hint) : base(hint, false)
        {
            foreach (var kvp in Unhandled)
            {
                switch (kvp.Key.ToLowerInvariant())
                {
                    case "nomatch":
                        NoMatch = ParseHelper.ParseEnum<NoMatchBehaviour>(kvp.Value, NoMatchBehaviour.None);
                        break;

                    case "range":
                        // The parsed bounds go straight into the read-only fields, which is
                        // allowed because this runs inside the constructor.
                        ParseHelper.RangeParse(kvp.Value, out RangeStart, out RangeEnd);
                        break;

                    case "exact":
                        Exact = ParseHelper.ParseBool(kvp.Value, true);
                        break;

                    case "bound":
                        Bounded = ParseHelper.ParseBool(kvp.Value, true);
                        break;
                }
            }
        }
    }
}
