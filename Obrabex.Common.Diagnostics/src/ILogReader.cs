using System.Collections.Generic;
using System.Threading;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Reads events of type T from a log.
    /// </summary>
    public interface ILogReader<T>
    {
        long Position { get; set; }

        IEnumerable<T> Parse(string[] otherFields, CancellationToken cancel);

        LogTimeRange GetRange(CancellationToken cancel);
    }
}
