using System;
using System.Diagnostics.CodeAnalysis;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// Suggested actions flag enumeration.
    /// </summary>
    [Flags]
    public enum SuggestedActions
    {
        /// <summary>No suggested action selected.</summary>
        [SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", Justification = "Should be the same as the None access right.")]
        None = 0,

        /// <summary>Retry suggested.</summary>
        Retry = 0x01, // suggest retry

        /// <summary>Security validation suggested.</summary>
        SignIn = 0x02, // suggest security validation dialog

        /// <summary>Request access suggested.</summary>
        RequestAccess = 0x04, // suggest request access dialog
    }
}
