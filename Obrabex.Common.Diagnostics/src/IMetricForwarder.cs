namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Collects metric values per instance and uri and forwards them.
    /// </summary>
    public interface IMetricForwarder
    {
        void Increment(string instance, string uri, long by);

        void Set(string instance, string uri, long value);

        void Flush();
    }
}
