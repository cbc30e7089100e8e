using System;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    /// <summary>
    /// Platform traits that influence how WCF is set up.
    /// </summary>
    [Flags]
    internal enum WcfPlatform
    {
        None = 0,
        NetFx = 0x01,
        NetStandard = 0x02,
        Mono = 0x04,
        Windows = 0x10,
        Jit = 0x20,
        WindowsNotBlocking = 0x40,
    }
}
