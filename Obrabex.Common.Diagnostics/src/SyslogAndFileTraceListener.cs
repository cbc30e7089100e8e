namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Convenince aid for tracing to a file also. Reuses the shared writer for the output.
    /// </summary>
    public class SyslogAndFileTraceListener : SyslogTraceListener
    {
        public SyslogAndFileTraceListener(string fileName)
            : this(fileName, string.Empty)
        {
        }

        public SyslogAndFileTraceListener(string fileName, string name)
            // ReSharper disable once RedundantBaseConstructorCall
            : base(
                new SharedWriter(fileName,
                    SharedWriterOptions.SharedByDefault | SharedWriterOptions.InitImmediately |
                    SharedWriterOptions.RegisterFlushAll), fileName, name)
        {
        }
    }
}
