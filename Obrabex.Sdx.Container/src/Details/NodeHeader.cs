/*
 * Packs the fixed 40-byte part of a directory entry: node id, three 64-bit timestamps, attributes,
 * name length, extra data length and stream count. Read and Write both work through a scratch
 * buffer supplied by the caller. That buffer must hold at least 40 bytes, and its contents get
 * overwritten.
 */
using System.IO;

using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container.Details
{
    // This is a smashstream-internal type and should not be used directly.

    internal struct NodeHeader
    {
        public uint NodeId;
        public long CreationTimeUtc;
        public long ModificationTimeUtc;
        public long LastAccessTimeUtc;
        public uint Attributes;
        public ushort NameLength;
        public int ExtraDataLength;
        public ushort StreamCount;

        public const int SerializedLength = 40;

        public static NodeHeader Read(Stream input, byte[] tempBuf)
        {
            // Layout is id 0-3, creation 4-11, modification 12-19, access 20-27, attributes 28-31,
            // name length 32-33, extra length 34-37 and stream count 38-39.
            Streams.Util.ReadBuffer(input, tempBuf, 0, SerializedLength);

            var result = new NodeHeader();

            result.NodeId = Streams.Util.ToUInt32(tempBuf, 0);
            result.CreationTimeUtc = (long)Streams.Util.ToUInt64(tempBuf, 4);
            result.ModificationTimeUtc = (long)Streams.Util.ToUInt64(tempBuf, 12);
            result.LastAccessTimeUtc = (long)Streams.Util.ToUInt64(tempBuf, 20);
            result.Attributes = Streams.Util.ToUInt32(tempBuf, 28);
            result.NameLength = Streams.Util.ToUInt16(tempBuf, 32);
            // The value is stored unsigned, so anything above int.MaxValue turns negative after
            // this cast.
            result.ExtraDataLength = (int)Streams.Util.ToUInt32(tempBuf, 34);
            result.StreamCount = Streams.Util.ToUInt16(tempBuf, 38);

            return result;
        }

        public void Write(Stream output, byte[] tempBuf)
        {
            Streams.Util.ToBytes(NodeId, tempBuf, 0);
            // The ulong casts keep the bits unchanged, matching the long casts used when reading.
            Streams.Util.ToBytes((ulong)CreationTimeUtc, tempBuf, 4);
            Streams.Util.ToBytes((ulong)ModificationTimeUtc, tempBuf, 12);
            Streams.Util.ToBytes((ulong)LastAccessTimeUtc, tempBuf, 20);
            Streams.Util.ToBytes(Attributes, tempBuf, 28);
            Streams.Util.ToBytes(NameLength, tempBuf, 32);
            Streams.Util.ToBytes((uint)ExtraDataLength, tempBuf, 34);
            Streams.Util.ToBytes(StreamCount, tempBuf, 38);

            output.Write(tempBuf, 0, SerializedLength);
        }
    }
}
