/*
 * Formats times as ISO-style strings whose digits past milliseconds come from a supplied value,
 * not the clock. It also keeps one such value per TraceEventCache, so formatting the same event
 * again gives the same string.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Obrabex.Common.Diagnostics
{
	public static class TimeFormatter
	{
		private static readonly ConditionalWeakTable<TraceEventCache, BoxIt> s_times = new System.Runtime.CompilerServices.ConditionalWeakTable<TraceEventCache, BoxIt>();
		private static long s_tick = DateTime.UtcNow.Ticks % 9600;

		private class BoxIt
		{
			public uint Value;
		}

		public static uint GetStableTicks(TraceEventCache cache)
		{
			BoxIt bit;
			if (s_times.TryGetValue(cache, out bit))
				return bit.Value;

			lock (s_times)
			{
				if (s_times.TryGetValue(cache, out bit))
					return bit.Value;

				// Returned values never exceed 9900. Past that, the counter restarts at Ticks %
				// 2000 plus v % 50, which is at most 2048.
				long v = Interlocked.Increment(ref s_tick) % 10000;
				if (v > 9900)
				{
					v = DateTime.UtcNow.Ticks % 2000 + v % 50;
					Interlocked.Exchange(ref s_tick, v);
				}

				s_times.Add(cache, new BoxIt() { Value = (uint)v });
				return (uint)v;
			}
		}
		
		public static string FormatTime(TraceEventCache cache, int fractions, bool local)
		{
			// Reading Timestamp makes the cache capture it now, together with DateTime.
			_ = cache.Timestamp;
			DateTime tm = cache.DateTime;
			var stableTicks = GetStableTicks(cache);
			return FormatTime(tm, stableTicks, fractions, local);
		}

		public static string FormatTime(DateTime tm, uint stableTicks, int fractions, bool local)
		{
			if (local)
				tm = tm.ToLocalTime();
			else
				tm = tm.ToUniversalTime();

			stableTicks = stableTicks % 10000;

			// 0 gives whole seconds and 1 to 3 give real millisecond digits. From 4 on, ".fff" is
			// followed by fractions-3 leading digits of the four-digit value, so 7 with 1234
			// appends "1234".
			string suff;
			if (fractions == 0)
				suff = "";
			else if (fractions <= 3)
				suff = ".fff".Substring(0, fractions+1);
			else if (fractions == 4)
				suff = ".fff'" + (stableTicks/1000).ToString("0") + "'";
			else if (fractions == 5)
				suff = ".fff'" + (stableTicks/100).ToString("00") + "'";
			else if (fractions == 6)
				suff = ".fff'" + (stableTicks/10).ToString("000") + "'";
			else
				suff = ".fff'" + stableTicks.ToString("0000") + "'";

			return tm.ToString("yyyy-MM-ddTHH:mm:ss" + suff + "K");
		}

		public static string FormatTime(DateTime tm, int fractions, bool local)
		{
			uint ticks = (uint)tm.Ticks;
			return FormatTime(tm, ticks, fractions, local);
		}
	}
}
