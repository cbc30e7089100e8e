namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Turns a trace argument into the value written into the event's format string. TraceSourceEx
    /// creates a convertor type with the source as its only constructor argument.
    /// </summary>
    public interface ITraceArgumentConvertor
    {
        object Convert(TraceEventFormatAttribute te, object argValue);
    }
}
