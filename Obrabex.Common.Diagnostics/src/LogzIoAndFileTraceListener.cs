/*
 * Sends trace output through the base listener and to the named file, using a SharedWriter that is
 * shared by default, initialised immediately and registered for flush-all.
 */
namespace Obrabex.Common.Diagnostics
{
    public class LogzIoAndFileTraceListener : LogzIoTraceListener
    {
        public LogzIoAndFileTraceListener(string fileName) : this(fileName, string.Empty)
        {

        }

        public LogzIoAndFileTraceListener(string fileName, string name) :
            base(new SharedWriter(fileName,
                SharedWriterOptions.SharedByDefault | SharedWriterOptions.InitImmediately |
                SharedWriterOptions.RegisterFlushAll), fileName, name)
        {

        }
    }
}
