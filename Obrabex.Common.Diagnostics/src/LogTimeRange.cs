/*
 * Describes an inclusive time window in UTC for filtering log events; a missing bound leaves that
 * side open. Both bounds and each tested time are converted to UTC before comparing. IsEmpty means
 * unbounded on both sides, not a window that matches nothing.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Obrabex.Common.Diagnostics
{
    public sealed class LogTimeRange
    {
        public readonly DateTime FromUtc = DateTime.MinValue;
        public readonly DateTime ToUtc = DateTime.MaxValue;

        public LogTimeRange() { }
        public LogTimeRange(DateTime? from, DateTime? to)
        {
            if (from != null)
                FromUtc = from.Value.ToUniversalTime();

            if (to != null)
                ToUtc = to.Value.ToUniversalTime();
        }

        public bool IsEmpty => (FromUtc == DateTime.MinValue && ToUtc == DateTime.MaxValue);
        public bool IsInRange(DateTime tm)
        {
            // Local and Unspecified times are both treated as local and shifted to UTC. A time
            // equal to either bound counts as inside.
            if (tm.Kind != DateTimeKind.Utc)
                tm = tm.ToUniversalTime();

            return (tm >= FromUtc && tm <= ToUtc);
        }

        public override bool Equals(object obj) => (obj is LogTimeRange lr && lr.FromUtc == FromUtc && lr.ToUtc == ToUtc);
        public override int GetHashCode() => FromUtc.GetHashCode() ^ ToUtc.GetHashCode();

        /// <summary>
        /// Uses the round-trip "o" format with the invariant culture, and leaves an open side
        /// blank.
        /// </summary>
        public override string ToString()
        {
            if (IsEmpty)
                return "( Empty )";
            else if (FromUtc == DateTime.MinValue)
                return string.Format(CultureInfo.InvariantCulture, "( - {0:o} )", ToUtc);
            else if (ToUtc == DateTime.MaxValue)
                return string.Format(CultureInfo.InvariantCulture, "( {0:o} - )", FromUtc);
            else
                return string.Format(CultureInfo.InvariantCulture, "( {0:o} - {1:o} )", FromUtc, ToUtc);
        }
    }
}
