using System;
using System.Collections.Generic;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// A class to manage unmanaged allocations in a robust yet simple way
    /// Adds in RAII-like pattern around any unmanaged allocation
    /// </summary>
    public sealed class UnmanagedAllocator :
        CriticalFinalizerObject,
         IDisposable
    {
        #region Inner types

        private struct Allocation
        {
            public IntPtr Ptr;
            public int Size;
        }

        private struct DestroyEntry
        {
            public IntPtr Ptr;
            public Type DataType;
        }

        #endregion Inner types
        
        private List<Allocation> _allocator;
        private List<DestroyEntry> _destroy;

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public UnmanagedAllocator()
        {
            _allocator = new List<Allocation>();
            _destroy = new List<DestroyEntry>();
        }

        ~UnmanagedAllocator()
        {
            Dispose(false);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases all managed handles to any unmanaged allocation and zeroizes memory
        /// </summary>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Releases handles to an unmanaged allocation as in IDisposable pattern
        /// </summary>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        private void Dispose(bool dispose)
        {
            // NOTES: as this is a critical finalizer, we should be extremely safe
            //        and never do any unsafe calls and make sure we even clean the
            //        most remote edges in every step, therefore we do null and set 
            //        _allocator to null even if we know its a private handle we are 
            //        disposing and is not visible outside but we still do it

            // Therefore, we do the possibly potentially unsafe serially disposing of
            // the owned unmanaged garbage (user handles and structures) before disposing
            // of our memory allocator

            if (null != _destroy)
            {
                // Destroy and erase memory in backwards chronological
                // order by starting with the last entry and working backwards
                for (int i = _destroy.Count - 1; i >= 0; i--)
                {
                    Marshal.DestroyStructure(_destroy[i].Ptr,
                        _destroy[i].DataType);
                }
                // If we called dispose, null it
                _destroy = null;
            }

            if (null != _allocator)
            {
                foreach (Allocation alloc in _allocator)
                {
                    Secret.Zeroize(alloc.Ptr, alloc.Size);
                    Marshal.FreeCoTaskMem(alloc.Ptr);
                }
                // If we called dispose, null it
                _allocator = null;
            }
        }

        /// <summary>
        /// Converts an already managed structure to unmanaged memory
        /// </summary>
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public void StructureToPtr(object structure, IntPtr address)
        {
            if (null != structure)
            {
                Marshal.StructureToPtr(structure, address, false);
                _destroy.Add(new DestroyEntry()
                {
                    DataType = structure.GetType(),
                    Ptr = address
                });
            }
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public void StructureToArrayElement(object structure, IntPtr arrayStart, int index)
        {
            if (null != structure)
            {
                IntPtr itemPtr = new IntPtr(arrayStart.ToInt64() + (index * Marshal.SizeOf(structure)));

                StructureToPtr(structure, itemPtr);
            }
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        public static T ArrayToStructure<T>(byte[] buffer)
        {
            GCHandle h = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            T structure = (T)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T));
            h.Free();
            return structure;
        }

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public IntPtr AllocAndCopy(byte[] data)
        {
            if (null == data || data.Length == 0)
            {
                return IntPtr.Zero;
            }

            IntPtr ptr = Alloc(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            return ptr;
        }   

        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.MayFail)]
        public IntPtr Alloc(int size)
        {
            if (size == 0)
            {
                return IntPtr.Zero;
            }
            IntPtr ptr = Marshal.AllocCoTaskMem(size);
            _allocator.Add(new Allocation() { Ptr = ptr, Size = size});
            return ptr;
        }
    }
}
