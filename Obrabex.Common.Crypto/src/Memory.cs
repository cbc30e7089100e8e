/*
 * Unsafe helpers copy, compare, swap and zero raw bytes behind pointers or arrays. The zeroing
 * goes through CryptographicOperations.ZeroMemory, which is not removed as a dead store.
 */
using System;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Raw memory helpers for secrets and sector buffers.
    /// </summary>
    internal static unsafe class Memory
    {
        public static void memcpy(void* dest, void* src, int len)
        {
            // Buffer.MemoryCopy takes the source first and the destination size second; len serves
            // as both, so the caller must make sure dest holds len bytes.
            Buffer.MemoryCopy(src, dest, len, len);
        }

        public static bool memequal(void* p1, void* p2, int len)
        {
            return new ReadOnlySpan<byte>(p1, len).SequenceEqual(new ReadOnlySpan<byte>(p2, len));
        }

        /// <summary>
        /// Exchanges len bytes between the two locations.
        /// </summary>
        public static void memswap(byte* p1, byte* p2, int len)
        {
            // The bytes are exchanged one at a time through a temporary, so no extra buffer is
            // needed.
            for (int i = 0; i < len; i++)
            {
                byte b = p1[i];
                p1[i] = p2[i];
                p2[i] = b;
            }
        }

        public static void memzero(byte[] data)
        {
            // A null array is ignored rather than throwing.
            if (data != null)
                CryptographicOperations.ZeroMemory(data);
        }

        public static void memzero(IntPtr dest, int len)
        {
            // Forwards to the pointer overload.
            memzero(dest.ToPointer(), len);
        }

        public static void memzero(void* dest, int len)
        {
            CryptographicOperations.ZeroMemory(new Span<byte>(dest, len));
        }
    }
}
