/*
 * Holds the record kept for each transaction: a creation time, the length of its extra data and
 * the algorithm ids used for the plaintext header. Read and Write handle these fields in the same
 * order, working directly on the stream.
 */
using System.IO;

using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container.Details
{
    // This is a smashstream-internal type and should not be used directly.

    internal struct TransactionInfo
    {
        public long CreationTimeUtc;
        public int ExtraDataLength;

        public AlgorithmId PlainTextHeaderAlgorithm;

        /// <summary>
        /// The total is 8 bytes of time, 4 bytes of length and 3 bytes of algorithm ids.
        /// </summary>
        public const int SerializedLength = 15;

        public static TransactionInfo Read(Stream input)
        {
            var result = new TransactionInfo();

            result.CreationTimeUtc = Streams.Util.ReadFiletime(input);
            result.ExtraDataLength = Streams.Util.ReadInt32(input);
            result.PlainTextHeaderAlgorithm = AlgorithmId.Read(input);

            return result;
        }

        public void Write(Stream output)
        {
            Streams.Util.Write(output, CreationTimeUtc);
            Streams.Util.Write(output, ExtraDataLength);
            PlainTextHeaderAlgorithm.Write(output);
        }
    }
}
