using System;
using Microsoft.Win32.SafeHandles;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Handle of a CNG algorithm provider (BCryptOpenAlgorithmProvider); closed on release.
    /// </summary>
    internal sealed class SafeBCryptAlgorithmHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public SafeBCryptAlgorithmHandle() : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethods.BCryptCloseAlgorithmProvider(handle, 0) == 0;
        }
    }
}
