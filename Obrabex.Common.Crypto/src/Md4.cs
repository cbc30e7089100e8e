/*
 * Computes the 16-byte MD4 digest of a byte array in managed code. Hash packs the padded input
 * into 32-bit little-endian words. It processes each 16-word block with the three rounds described
 * by the s_routine table and adds each block's result to the running state a, b, c, d. That state
 * is finally written out little-endian.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Obrabex.Common.Crypto
{
    internal class Md4
    {
        /// <summary>
        /// Describes one round: Func is its boolean function, each Row value is a starting word
        /// index, and Col holds the offsets added for the four updates. S holds the four rotation
        /// amounts and Const is added in every update.
        /// </summary>
        private struct RoutineStep
        {
            public Func<uint, uint, uint, uint> Func;
            public int[] Row;

            public int[] Col;

            public int[] S;

            public uint Const;
        }

        private static readonly RoutineStep[] s_routine = new RoutineStep[]
        {
            new RoutineStep
            {
                Func = (uint x, uint y, uint z) => (x & y) | (~x & z),
                Row = new [] { 0, 4, 8, 12 },
                Col = new [] { 0, 1, 2, 3 },
                S = new [] { 3, 7, 11, 19 },
                Const = 0x00000000
            },
            new RoutineStep
            {
                Func = (uint x, uint y, uint z) => (x & y) | (x & z) | (y & z),
                Row = new [] { 0, 1, 2, 3 },
                Col = new [] { 0, 4, 8, 12 },
                S = new [] { 3, 5, 9, 13 },
                Const = 0x5a827999,
            },
            new RoutineStep
            {
                Func = (uint x, uint y, uint z) => x ^ y ^ z,
                Row = new [] { 0, 2, 1, 3 },
                Col = new [] { 0, 8, 4, 12 },
                S = new [] { 3, 9, 11, 15 },
                Const = 0x6ed9eba1,
            }
        };

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static uint rol(uint m, int n)
        {
            return (m << n) | (m >> (32 - n));
        }

        /// <summary>
        /// The word array covers the input, the 0x80 byte and two length words, rounded up to whole
        /// 16-word blocks: 0 or 55 bytes give 16 words (one block), and 56 bytes give 32.
        /// </summary>
        public static byte[] Hash(byte[] input)
        {
            // https://www.ietf.org/rfc/rfc1320.txt

            var bits = new uint[((input.Length + 4) / 4 + 2 + 15) / 16 * 16];

            var paddedInput = input.Concat(new byte[] { 0x80 });

            for (int j = 0, bit = 0, idx = 0; j < paddedInput.Count(); j++)
            {
                var inputByte = paddedInput.ElementAt(j);

                // Bytes go into words little-endian, so byte k lands in word k/4 at bit offset
                // 8·(k%4); the words after the 0x80 byte stay zero as padding.
                bits[idx] |= (uint)(inputByte << 8 * (bit % 4));
                if (bit++ % 4 == 3) idx++;
            }

            // The input length in bits is stored in the second-to-last word of the last block.
            bits[bits.Length - 2] = (uint)input.Length * 8;

            var a = 0x67452301u;
            var b = 0xefcdab89u;
            var c = 0x98badcfeu;
            var d = 0x10325476u;

            for (int bi = 0; bi < bits.Length; bi += 16)
            {
                var aa = a;
                var bb = b;
                var cc = c;
                var dd = d;

                foreach (var rs in s_routine)
                {
                    foreach (var row in rs.Row)
                    {
                        // Each row performs four updates, rotating the roles of a, d, c and b;
                        // across the four rows every one of the block's 16 words is used exactly
                        // once per round.
                        a = rol(a + rs.Func(b, c, d) + bits[bi + row + rs.Col[0]] + rs.Const, rs.S[0]);
                        d = rol(d + rs.Func(a, b, c) + bits[bi + row + rs.Col[1]] + rs.Const, rs.S[1]);
                        c = rol(c + rs.Func(d, a, b) + bits[bi + row + rs.Col[2]] + rs.Const, rs.S[2]);
                        b = rol(b + rs.Func(c, d, a) + bits[bi + row + rs.Col[3]] + rs.Const, rs.S[3]);
                    }
                }

                a += aa;
                b += bb;
                c += cc;
                d += dd;
            }

            // Clears the padded copy of the input before the digest is returned.
            Array.Clear(bits, 0, bits.Length);

            var result = new byte[16];

            var ri = 0;

            foreach (var x in new[] { a, b, c, d })
            {
                result[ri++] = (byte)(x);
                result[ri++] = (byte)(x >> 8);
                result[ri++] = (byte)(x >> 16);
                result[ri++] = (byte)(x >> 24);
            }

            return result;
        }
    }
}
