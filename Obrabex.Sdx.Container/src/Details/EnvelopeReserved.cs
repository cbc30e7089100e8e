/*
 * The envelope fields of an enveloped container's plain header ('E' kind, 78 bytes): how the
 * original container is cut into encrypted sectors, the type of its original header chunk, and
 * 65 bytes of envelope data for the key server.
 */
namespace Obrabex.Sdx.Container.Details
{
    internal class EnvelopeReserved
    {
        public EncryptionAlgorithmId EncryptionId;
        /// <summary>
        /// Sectors hold 1 &lt;&lt; SectorSizePower2 bytes of the original container.
        /// </summary>
        public byte SectorSizePower2;
        /// <summary>
        /// Bytes in the last sector (1 to the sector size).
        /// </summary>
        public ushort LastSectorSize;
        public long SectorCount;
        public ChunkType OriginalChunkType;
        public byte[] EnvelopeData;
    }
}
