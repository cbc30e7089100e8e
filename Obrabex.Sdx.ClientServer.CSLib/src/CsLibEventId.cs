using System;
using System.Diagnostics.CodeAnalysis;

using Obrabex.Common.Diagnostics;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// CsLib trace event ids.
    /// </summary>
    /// <remarks>
    /// CsLib uses the trace id range 17600-17699:
    /// - 17600-17649 - SdxClientServer.WcfCSLib assembly:
    /// </remarks>
    public enum CsLibEventId
    {
        /// <summary>
        /// TraceEvent id and format for calling the SDX Servers:
        /// </summary>
        [TraceEventFormat(System.Diagnostics.TraceEventType.Verbose, "Making call [{0}] to endpoint [{1}]", 2)]
        CPMakingCall2 = 17600,

        /// <summary>
        /// TraceEvent id and format for logging SDX server call failures:
        /// </summary>
        [TraceEventFormat(System.Diagnostics.TraceEventType.Error, "Call [{0}] failed. Exception [{1}]", 2)]
        CPCallFailed2 = 17601,

        /// <summary>
        /// TraceEvent id and format for logging SDX server call proxy:
        /// </summary>
        [TraceEventFormat(System.Diagnostics.TraceEventType.Verbose, "Proxy: [{0}]", 1)]
        CPProxy1 = 17602,
    }
}
