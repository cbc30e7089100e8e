/*
 * Wraps a finished container into an envelope: a plain header chunk of type
 * EnvelopedUnencryptedHeader that repeats the container's plain header with the envelope fields
 * ('E', see EnvelopeReserved), followed by the whole original container cut into sectors of
 * 1 << SectorSizePower2 bytes, each encrypted on its own with the envelope key (IV and cipher
 * text, see EncryptorDecryptorFilterStream). Container.Read reads such a file's header only;
 * EnvelopeStream gives the original container back.
 */
using System;
using System.IO;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container.Streams
{
	internal static class EnvelopeHelper
	{
		public const byte SectorSizePower2 = 15;

		public static void WrapToEnvelope(Stream containerInput, byte[] envelopeData, EncryptionAlgorithmId algorithmId,
			Secret envelopeKey, Stream envelopeOutput, IEnvelopeProgressUpdate progress)
		{
			var environment = new DefaultEnvironment();
			long start = containerInput.Position;
			long length = containerInput.Length - start;
			int sectorSize = 1 << SectorSizePower2;

			ContainerUnencryptedHeader header;
			ChunkType originalType;
			using (var reader = new ChunkReader(containerInput, EncryptionAlgorithmId.None, null, environment))
			{
				if (!reader.ReadNextChunkHeader())
					throw new ContainerCorruptedException("No header found");
				originalType = reader.ChunkHeader.Type;
				if (originalType != ChunkType.UnencryptedHeader && originalType != ChunkType.UnencryptedHeaderWithExtensions)
					throw new UnsupportedContainerFormatException();
				header = ContainerUnencryptedHeader.Read(reader);
			}

			var data = new byte[65];
			if (envelopeData != null)
				Buffer.BlockCopy(envelopeData, 0, data, 0, Math.Min(data.Length, envelopeData.Length));
			long sectorCount = Math.Max(1, (length + sectorSize - 1) / sectorSize);
			header.Envelope = new EnvelopeReserved
			{
				EncryptionId = algorithmId,
				SectorSizePower2 = SectorSizePower2,
				LastSectorSize = (ushort)(length - (sectorCount - 1) * sectorSize),
				SectorCount = sectorCount,
				OriginalChunkType = originalType,
				EnvelopeData = data
			};

			using (var writer = new ChunkWriter(envelopeOutput, EncryptionAlgorithmId.None, null, environment))
			{
				writer.WriteChunkHeader(ChunkType.EnvelopedUnencryptedHeader, ContainerUnencryptedHeader.SerializedLength, true, AlgorithmId.PlainText);
				header.Write(writer);
				writer.WriteChunkFooter(null);
			}

			containerInput.Position = start;
			var sector = new byte[sectorSize];
			long done = 0;
			for (long i = 0; i < sectorCount; i++)
			{
				int n = (int)Math.Min(sectorSize, length - done);
				Util.ReadBuffer(containerInput, sector, 0, n);
				using (var encrypt = new EncryptorDecryptorFilterStream(envelopeOutput, true, true, algorithmId, envelopeKey, environment))
					encrypt.Write(sector, 0, n);
				done += n;
				if (progress != null && progress.ShouldCancel(done))
					throw new OperationCanceledException();
			}
		}
	}
}
