/*
 * Describes one stream of a node in 16 bytes: its offset and its length, each packed into six
 * bytes, three bytes of algorithm ids starting at offset 12, and a one-byte name length at offset
 * 15. Reading and writing both go through a scratch buffer supplied by the caller, which must hold
 * at least 16 bytes.
 */
using System.IO;

using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container.Details
{
    internal struct StreamRef
    {
        public const int SerializedLength = 16;

        public long StreamOffset;
        public long StreamLength;
        public AlgorithmId Algorithm;
        public byte NameLength;

        public static StreamRef Read(Stream input, byte[] tempBuf)
        {
            var result = new StreamRef();

            Streams.Util.ReadBuffer(input, tempBuf, 0, SerializedLength);

            result.StreamOffset = Streams.Util.DecodeLong(tempBuf, 0, 6);
            result.StreamLength = Streams.Util.DecodeLong(tempBuf, 6, 6);
            result.Algorithm = AlgorithmId.Decode(tempBuf, 12);
            // Because this is a single byte, the recorded name length is at most 255.
            result.NameLength = tempBuf[15];

            return result;
        }

        public void Write(Stream output, byte[] tempBuf)
        {
            Streams.Util.EncodeLong(tempBuf, 0, StreamOffset, 6);
            Streams.Util.EncodeLong(tempBuf, 6, StreamLength, 6);
            Algorithm.Encode(tempBuf, 12);
            tempBuf[15] = NameLength;
            output.Write(tempBuf, 0, SerializedLength);
        }
    }
}
