/*
 * Combinable bit flags selecting optional HTML sanitizer behaviours; None sets no flag.
 */
using System;

namespace Obrabex.Mobile.Services
{
    [Flags]
    public enum HtmlSanitizerOptions : int
    {
        None = 0,
        ScopedStyles = 1,
        TargetTop = 2,
        WordBreak = 4,
        RemoveRemoteImages = 8,
    }
}
