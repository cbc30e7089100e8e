/*
 * Parses an event-number filter string into an ordered list of inclusive ranges, each allowing or
 * denying, and tests a number against that list. IsInRange takes the first matching range, so
 * Parse places deny ranges ahead of allow ranges and always leaves at least one allow range. An
 * empty or null string yields a single range allowing 0 to int.MaxValue.
 */
using System;
using System.Collections.Generic;

namespace Obrabex.Common.Diagnostics
{
    public struct TraceEventRange
    {
        /// <summary>
        /// Min and Max are inclusive bounds.
        /// </summary>
        public int Min;
        public int Max;
        /// <summary>
        /// False marks a deny range.
        /// </summary>
        public bool Allow;

        /// <summary>
        /// Entries are split on ',' or ';'. A leading '!' denies, an open start means 0 and an open
        /// end means int.MaxValue. Example: "10-20;!15" gives [deny 15-15, allow 10-20], so 15 is
        /// rejected and 12 accepted.
        /// </summary>
        public static TraceEventRange[] Parse(string r)
        {
            var list = new List<TraceEventRange>();
            foreach (var item0 in (r ?? string.Empty).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var item = item0.Trim();
                if (item.Length == 0)
                    continue;

                var tr = new TraceEventRange { Min = 0, Max = int.MaxValue, Allow = true };
                if (item.StartsWith("!"))
                {
                    tr.Allow = false;
                    item = item.Substring(1);
                }
                if (item.StartsWith("-"))
                {
                    item = "0" + item;
                }
                if (item.EndsWith("-"))
                {
                    item += int.MaxValue.ToString();
                }

                var items = item.Split('-');
                int code;
                var all = false;
                if (int.TryParse(items[0], out code))
                {
                    all = true;
                    tr.Min = code;
                    if (items.Length == 1)
                    {
                        tr.Max = code;
                    }
                }

                if (items.Length > 1 && int.TryParse(items[1], out code))
                {
                    all = true;
                    tr.Max = code;
                }

                // Entries where no bound parses, such as "abc" or a bare "!", are dropped.
                if (all)
                {
                    if (tr.Allow)
                    {
                        list.Add(tr);
                    }
                    else
                    {
                        // A deny range goes before the first allow range so that it is matched
                        // first.
                        var ind = list.FindIndex(x => x.Allow);
                        if (ind == -1)
                            list.Add(tr);
                        else
                            list.Insert(ind, tr);
                    }
                }
            }
            // A list of only denies, such as "!5", gets a trailing allow-all, so every number but
            // 5 passes.
            if (list.FindIndex(x => x.Allow) == -1)
                list.Add(new TraceEventRange { Min = 0, Max = int.MaxValue, Allow = true });

            return list.ToArray();
        }

        /// <summary>
        /// Numbers that match no range, or a null array, are not logged.
        /// </summary>
        public static bool IsInRange(TraceEventRange[] ranges, int eventNo)
        {
            if (ranges != null)
            {
                foreach (var item in ranges)
                {
                    if (item.Min <= eventNo && eventNo <= item.Max)
                        return item.Allow;
                }
            }
            return false;
        }
    }
}
