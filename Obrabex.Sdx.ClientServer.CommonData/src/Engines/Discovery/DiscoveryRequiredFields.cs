using System;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Discovery {
    /// <summary>
    /// Indication that some fields need to be populated before a scan can be run on them.
    /// Fields themselves have to check for Null or empty content in their respective setters.
    ///
    /// Basically use this to lazilly load content when it is asked for, instead of keeping it in memeory at all times,
    /// in case the caller only ever asks for, say on 1 file, choose to use that as a perofrmance optimisation vs. risk
    /// For editor answers, it could prove a significant boost when the caller only wants metadata from a handful of files
    /// </summary>
    [Flags]
    public enum DiscoveryRequiredFields {
        None = 0,
        Body = 1 << 2,
        Text = 1 << 5,
        Metadata = 1 << 6
    }

    [Flags]
    public enum TextFields {
        None = 0,

        Body = 1 << 0,
        Metadata = 1 << 1,
        Text = Body | Metadata
    }
}
