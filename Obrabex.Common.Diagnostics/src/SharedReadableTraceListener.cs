using System.Linq;
using System.Diagnostics.CodeAnalysis;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Trace listener used for TraceEvent diagnostics output
    /// </summary>
    public class SharedReadableTraceListener : ReadableTraceListener
    {
        /// <summary>
        /// Constructs new instance to be able to init settings from external source
        /// </summary>
        public SharedReadableTraceListener()
        {
        }

        /// <summary>
        /// Constructs new instance and initializes <see cref="TextWriterTraceListener.Writer"/> with stream writer for file
        /// </summary>
        /// <remarks><paramref name="fileName"/> might contain relative path which should resolved beforehand e.g. with help of <see cref="BindingsCollectorCommon.ResolvePath(string,string)"/></remarks>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public SharedReadableTraceListener(string fileName)
            : base(new SharedWriter(fileName,
                SharedWriterOptions.SharedByDefault | SharedWriterOptions.InitImmediately | SharedWriterOptions.RegisterFlushAll), string.Empty)
        {
        }

        /// <summary>
        /// Constructs new instance and initializes <see cref="TextWriterTraceListener.Writer"/> with stream writer for file
        /// </summary>
        /// <remarks><paramref name="fileName"/> might contain relative path which should resolved beforehand e.g. with help of <see cref="BindingsCollectorCommon.ResolvePath(string,string)"/></remarks>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public SharedReadableTraceListener(string fileName, string name)
            : base(new SharedWriter(fileName,
                SharedWriterOptions.SharedByDefault | SharedWriterOptions.InitImmediately | SharedWriterOptions.RegisterFlushAll), name)
        {
        }

        /// <summary>
        /// Constructs new instance and initializes <see cref="TextWriterTraceListener.Writer"/> with stream writer for file
        /// </summary>
        /// <remarks><paramref name="fileName"/> might contain relative path which should resolved beforehand e.g. with help of <see cref="BindingsCollectorCommon.ResolvePath(string,string)"/></remarks>
        public SharedReadableTraceListener(string fileName, SharedWriterOptions options)
            : base(new SharedWriter(fileName, options), string.Empty)
        {
        }

        /// <summary>
        /// Constructs new instance and initializes <see cref="TextWriterTraceListener.Writer"/> with stream writer for file and options
        /// </summary>
        /// <remarks><paramref name="fileName"/> might contain relative path which should resolved beforehand e.g. with help of <see cref="BindingsCollectorCommon.ResolvePath(string,string)"/></remarks>
        public SharedReadableTraceListener(string fileName, string name, SharedWriterOptions options)
            : base(new SharedWriter(fileName, options), name)
        {
        }
    }
}
