/*
 * Holds the 16-byte header that comes before each data chunk: a two-byte magic, a two-byte chunk
 * type, a must-understand byte, three algorithm id bytes and an eight-byte size. Read and Write
 * move these fields to and from a stream through Util and AlgorithmId. ToArray and FromArray build
 * or parse the same fields in a byte array at fixed offsets.
 */
using System.IO;

using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container.Details
{
    // This is a smashstream-internal type and should not be used directly.

    internal struct DataChunkHeader
    {
        public const ushort Default = 0x4453;

        public ushort Magic;
        public ChunkType Type;
        public byte MustUnderstand;
        public AlgorithmId Algorithm;
        public long SizeOf;

        public const int SerializedLength = 16;

        public static DataChunkHeader Read(Stream input)
        {
            var result = new DataChunkHeader();

            result.Magic = Streams.Util.ReadUInt16(input);
            result.Type = (ChunkType)Streams.Util.ReadUInt16(input);
            result.MustUnderstand = Streams.Util.ReadByte(input);
            result.Algorithm = AlgorithmId.Read(input);
            result.SizeOf = Streams.Util.ReadInt64(input);

            return result;
        }

        public void Write(Stream output)
        {
            Streams.Util.Write(output, Magic);
            Streams.Util.Write(output, (ushort)Type);
            Streams.Util.Write(output, MustUnderstand);
            Algorithm.Write(output);
            Streams.Util.Write(output, SizeOf);
        }

        public byte[] ToArray()
        {
            // Offsets are magic 0, type 2, must-understand 4, hashing 5, compression 6, encryption
            // 7 and size 8-15.
            var result = new byte[SerializedLength];

            Streams.Util.ToBytes(Magic, result, 0);
            Streams.Util.ToBytes((ushort)Type, result, 2);
            result[4] = MustUnderstand;
            result[5] = (byte)Algorithm.HashingId;
            result[6] = (byte)Algorithm.CompressionId;
            result[7] = (byte)Algorithm.EncryptionId;
            // The ulong cast keeps the bit pattern, so the long cast in FromArray restores even a
            // negative size.
            Streams.Util.ToBytes((ulong)SizeOf, result, 8);

            return result;
        }

        /// <summary>
        /// buf must hold at least 16 bytes; the magic is stored exactly as found.
        /// </summary>
        public static DataChunkHeader FromArray(byte[] buf)
        {
            var result = new DataChunkHeader();

            result.Magic = Streams.Util.ToUInt16(buf, 0);
            result.Type = (ChunkType)Streams.Util.ToUInt16(buf, 2);
            result.MustUnderstand = buf[4];
            result.Algorithm.HashingId = (HashAlgorithmId)buf[5];
            result.Algorithm.CompressionId = (CompressionAlgorithmId)buf[6];
            result.Algorithm.EncryptionId = (EncryptionAlgorithmId)buf[7];
            result.SizeOf = (long)Streams.Util.ToUInt64(buf, 8);

            return result;
        }

        public override string ToString()
        {
            return string.Format("ChunkHeader(Type={0}, MustUnderstand={1}, Algorithm={2}, Size=0x{3:X}", Type, MustUnderstand, Algorithm, SizeOf);
        }
    }
}
