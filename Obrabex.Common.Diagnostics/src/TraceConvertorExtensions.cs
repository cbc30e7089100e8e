using System;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Extension forms of the SquareTraceConvertor helpers, brief (not verbose).
    /// </summary>
    public static class TraceConvertorExtensions
    {
        public static string FormatException(this Exception exception)
        {
            return SquareTraceConvertor.FormatException(exception, false);
        }

        public static object Convert(this DateTime value, int lengthLimit)
        {
            return SquareTraceConvertor.Convert(value, lengthLimit, false);
        }
    }
}
