using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Owns a block from Marshal.AllocHGlobal; on release the whole block is zeroized, then freed.
    /// </summary>
    internal sealed class ZeroizingMemoryHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public ZeroizingMemoryHandle(IntPtr handle, bool ownsHandle) : base(ownsHandle)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            NativeMethods.ZeroMemory(handle, (uint)NativeMethods.GlobalSize(handle));
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }
}
