using System;

namespace Obrabex.Common.Diagnostics
{
    [Flags]
    public enum SharedWriterOptions
    {
        None = 0,

        /// <summary>
        /// Other processes may write the same file; writes are locked (file lock or mutex).
        /// </summary>
        SharedByDefault = 0x1,

        /// <summary>
        /// Creates the directory and opens the file in the constructor.
        /// </summary>
        InitImmediately = 0x2,

        /// <summary>
        /// The file is picked by an explicit Init call; flushes keep it instead of moving on by time.
        /// </summary>
        InitExplicit = 0x4,

        /// <summary>
        /// Pending output is written by SharedWriter.FlushAll.
        /// </summary>
        RegisterFlushAll = 0x8,
    }
}
