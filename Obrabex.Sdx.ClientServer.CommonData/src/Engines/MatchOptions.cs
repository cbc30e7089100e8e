/*
 * Internal flag sets naming content checks and where a match may lie, plus a public four-way
 * NoMatchBehaviour choice.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    /// <summary>
    /// Each check has its own bit, so Luhn | Email is 0x101.
    /// </summary>
    [Flags]
    internal enum CheckContentFlags
    {
        None = 0,
        Luhn = 0x001,
        Ssn = 0x002,
        AbaRtn = 0x004,
        Vin = 0x008,
        HibccUdi = 0x010,
        Date = 0x020,
        Mod11 = 0x040,
        Uln = 0x080,
        Email = 0x100,
    }

    [Flags]
    internal enum MatchLocation
    {
        None = 0,
        Content = 0x01,
        MetaData = 0x02,
    }

    public enum NoMatchBehaviour
    {
        None,
        Beginning,
        End,
        All
    }
}
