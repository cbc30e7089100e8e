/*
 * Hashes a string to a 128-bit Guid with MurmurHash3 x64. The string's UTF-16LE bytes run through
 * 16-byte blocks that mix two 64-bit lanes, then through a tail of 0 to 15 bytes. A length fold
 * and a final avalanche follow, and the two lanes become the Guid's bytes.
 */
using System;
using System.Text;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Non-cryptographic checksums.
    /// </summary>
    public static class Checksums
    {
        /// <summary>
        /// MurmurHash3 x64 128-bit of the string's UTF-16LE bytes.
        /// </summary>
        public static Guid Murmur3Hash_128_Unicode(string text, uint seed)
        {
            // Each char gives two bytes, so a 5-char string hashes 10 bytes, and all of them go
            // through the tail.
            return murmur3Hash_128(Encoding.Unicode.GetBytes(text), seed);
        }

        static Guid murmur3Hash_128(byte[] data, uint seed)
        {
            const ulong c1 = 0x87c37b91114253d5UL, c2 = 0x4cf5ad432745937fUL;
            ulong h1 = seed, h2 = seed;
            // Example: 37 bytes give 2 full blocks, and rest is then 37 & 15 = 5.
            int nblocks = data.Length / 16;

            for (int i = 0; i < nblocks; i++)
            {
                // BitConverter reads in the host's byte order, so the lanes take the block
                // little-endian on little-endian hosts.
                ulong k1 = BitConverter.ToUInt64(data, i * 16);
                ulong k2 = BitConverter.ToUInt64(data, i * 16 + 8);

                k1 *= c1; k1 = rotl(k1, 31); k1 *= c2; h1 ^= k1;
                // The lanes feed each other: h1 adds the current h2, and h2 then adds the updated
                // h1, so these statements must keep their order.
                h1 = rotl(h1, 27); h1 += h2; h1 = h1 * 5 + 0x52dce729;

                k2 *= c2; k2 = rotl(k2, 33); k2 *= c1; h2 ^= k2;
                h2 = rotl(h2, 31); h2 += h1; h2 = h2 * 5 + 0x38495ab5;
            }

            // Tail: up to 15 bytes, little-endian into k1 (bytes 0-7) and k2 (bytes 8-14)
            ulong t1 = 0, t2 = 0;
            int tail = nblocks * 16, rest = data.Length & 15;
            // Bytes are shifted in from the highest index down, so the first tail byte lands
            // lowest. With rest 11, bytes 10, 9 and 8 fill t2, then bytes 7 down to 0 fill t1.
            for (int i = rest - 1; i >= 8; i--)
                t2 = (t2 << 8) | data[tail + i];
            for (int i = Math.Min(rest, 8) - 1; i >= 0; i--)
                t1 = (t1 << 8) | data[tail + i];
            if (rest > 8)
            {
                t2 *= c2; t2 = rotl(t2, 33); t2 *= c1; h2 ^= t2;
            }
            if (rest > 0)
            {
                t1 *= c1; t1 = rotl(t1, 31); t1 *= c2; h1 ^= t1;
            }

            // Folding in the length makes inputs that differ only by trailing zero bytes hash
            // differently.
            h1 ^= (ulong)data.Length; h2 ^= (ulong)data.Length;
            h1 += h2; h2 += h1;
            h1 = fmix(h1); h2 = fmix(h2);
            h1 += h2; h2 += h1;

            byte[] result = new byte[16];
            BitConverter.GetBytes(h1).CopyTo(result, 0);
            BitConverter.GetBytes(h2).CopyTo(result, 8);
            // Guid.ToByteArray gives these 16 bytes back unchanged, but the printed form reorders
            // the first eight.
            return new Guid(result);
        }

        static ulong rotl(ulong x, int r)
        {
            // Callers pass only 27, 31 or 33, so both shifts stay within 1 to 63.
            return (x << r) | (x >> (64 - r));
        }

        static ulong fmix(ulong k)
        {
            // The xor-shift and multiply rounds spread every input bit over the whole 64-bit word.
            k ^= k >> 33;
            k *= 0xff51afd7ed558ccdUL;
            k ^= k >> 33;
            k *= 0xc4ceb9fe1a85ec53UL;
            k ^= k >> 33;
            return k;
        }
    }
}
