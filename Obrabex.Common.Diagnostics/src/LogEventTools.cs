/*
 * Sorts, merges and formats log data. TimeComparer supplies the order that MergeSorted relies on
 * when it interleaves several already sorted event sequences into one lazy sequence.
 * AddPrefixPerLine indents multi-line text. WriteEventInfo expands enum-based event definitions
 * into CSV rows and passes each format string through escapeCsv. The methods share no mutable
 * state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
namespace Obrabex.Common.Diagnostics;
public static class LogEventTools
{
    public static readonly IComparer<LogEvent> TimeComparer = new LogEventTimeComparer();

    private class LogEventTimeComparer : IComparer<LogEvent>
    {
        /// <summary>
        /// Nulls sort before any event. Otherwise events order by TimeUtc, then by Ticks, which
        /// Parse uses to order events inside the same TimeUtc value, and finally by Message text.
        /// </summary>
        public int Compare(LogEvent x, LogEvent y)
        {
            if (y == null)
            {
                if (x != null)
                {
                    return 1;
                }
                return 0;
            }
            if (x == null)
            {
                return -1;
            }
            if (x.TimeUtc < y.TimeUtc)
            {
                return -1;
            }
            if (x.TimeUtc > y.TimeUtc)
            {
                return 1;
            }
            if (x.Ticks < y.Ticks)
            {
                return -1;
            }
            if (x.Ticks > y.Ticks)
            {
                return 1;
            }
            return string.Compare(x.Message, y.Message);
        }
    }

    private static readonly char[] s_csvSpecialChars = new char[6] { '\r', '\n', '\t', '\\', ',', '"' };

    /// <summary>
    /// Trims trailing whitespace from the whole text and from each line, then writes every line
    /// with the prefix and a line break; for example "a  \nb\n" with prefix "&gt; " gives "&gt; a"
    /// and "&gt; b", each on its own line. A null text or an empty prefix returns the text
    /// unchanged.
    /// </summary>
    public static string AddPrefixPerLine(string text, string prefix)
    {
        if (text == null || string.IsNullOrEmpty(prefix))
        {
            return text;
        }
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        System.IO.StringReader stringReader = new System.IO.StringReader(text.TrimEnd());
        string value;
        while ((value = stringReader.ReadLine()) != null)
        {
            stringBuilder.Append(prefix);
            stringBuilder.AppendLine(value.TrimEnd());
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// Merges any number of sorted sequences lazily by pairing the last source with the merge of
    /// all earlier ones, recursing down to a two-way merge. A single source is returned as is, and
    /// none gives an empty array. Every source must already be sorted by the same comparer.
    /// </summary>
    public static IEnumerable<T> MergeSorted<T>(IComparer<T> comparer, params IEnumerable<T>[] sources)
    {
        if (sources == null || sources.Length == 0)
        {
            return new T[0];
        }
        if (sources.Length == 1)
        {
            return sources[0];
        }
        if (sources.Length == 2)
        {
            return mergeSorted(comparer, sources[0], sources[1]);
        }
        IEnumerable<T>[] array = new IEnumerable<T>[sources.Length - 1];
        Array.Copy(sources, array, array.Length);
        return mergeSorted(comparer, sources[sources.Length - 1], MergeSorted(comparer, array));
    }

    /// <summary>
    /// Takes from first only when it is strictly smaller, so ties go to second; with sources A, B
    /// and C, equal items come out in the order B, A, C. Once one side is exhausted, the other is
    /// drained without comparing.
    /// </summary>
    private static IEnumerable<T> mergeSorted<T>(IComparer<T> comparer, IEnumerable<T> first, IEnumerable<T> second)
    {
        using (IEnumerator<T> firstEnumerator = first.GetEnumerator())
        {
            using IEnumerator<T> secondEnumerator = second.GetEnumerator();
            bool elementsLeftInFirst = firstEnumerator.MoveNext();
            bool elementsLeftInSecond = secondEnumerator.MoveNext();
            while (elementsLeftInFirst || elementsLeftInSecond)
            {
                if (!elementsLeftInFirst)
                {
                    do
                        yield return secondEnumerator.Current;
                    while (secondEnumerator.MoveNext());
                    break;
                }
                if (!elementsLeftInSecond)
                {
                    do
                        yield return firstEnumerator.Current;
                    while (firstEnumerator.MoveNext());
                    break;
                }
                int cmp = comparer.Compare(firstEnumerator.Current, secondEnumerator.Current);
                if (cmp < 0)
                {
                    yield return firstEnumerator.Current;
                    elementsLeftInFirst = firstEnumerator.MoveNext();
                    continue;
                }
                yield return secondEnumerator.Current;
                elementsLeftInSecond = secondEnumerator.MoveNext();
            }
        }
    }


    /// <summary>
    /// Lists every value of each enum with its label, sorted by integer value, and writes one CSV
    /// row per value: label, event type, integer value, value name, argument count and escaped
    /// format string.
    /// </summary>
    public static void WriteEventInfo(System.IO.TextWriter tw, IEnumerable<KeyValuePair<string, Type>> enumTypes)
    {
        List<KeyValuePair<string, ValueType>> list = new List<KeyValuePair<string, ValueType>>();
        foreach (KeyValuePair<string, Type> enumType in enumTypes)
        {
            foreach (ValueType value in Enum.GetValues(enumType.Value))
            {
                list.Add(new KeyValuePair<string, ValueType>(enumType.Key, value));
            }
        }
        KeyValuePair<string, ValueType>[] array = list.ToArray();
        Array.Sort(array, (KeyValuePair<string, ValueType> a, KeyValuePair<string, ValueType> b) => (int)a.Value - (int)b.Value);
        for (int i = 0; i < array.Length; i++)
        {
            KeyValuePair<string, ValueType> keyValuePair = array[i];
            TraceEventFormatAttribute format = TraceEventFormatAttribute.GetFormat(keyValuePair.Value.GetType(), keyValuePair.Value);
            tw.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3},{4},{5}", keyValuePair.Key, format.EventType, (int)keyValuePair.Value, keyValuePair.Value, format.ArgumentCount, escapeCsv(format.FormatString)));
        }
    }

    /// <summary>
    /// Text with no special character is returned bare. Otherwise backslash is escaped first, so
    /// the backslashes added for line breaks and tabs are not doubled, then quotes are doubled and
    /// the whole is quoted; a"b becomes "a""b".
    /// </summary>
    private static string escapeCsv(string p)
    {
        if (p.IndexOfAny(s_csvSpecialChars) == -1)
        {
            return p;
        }
        p = p.Replace("\\", "\\\\");
        p = p.Replace("\n", "\\n");
        p = p.Replace("\t", "\\t");
        p = p.Replace("\r", "\\r");
        if (p.IndexOf('"') != -1)
        {
            p = p.Replace("\"", "\"\"");
        }
        return "\"" + p + "\"";
    }

}
