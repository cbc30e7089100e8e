/*
 * A filter that tests whether a LogEvent matches and says whether it is the default one.
 */
namespace Obrabex.Common.Diagnostics
{
    public interface ILogEventFilter
    {
        bool IsMatch(LogEvent le);

        bool IsDefault { get; }
    }
}
