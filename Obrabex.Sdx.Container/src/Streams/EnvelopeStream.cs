/*
 * Reads the original container back out of an envelope (see EnvelopeHelper): a seekable,
 * read-only stream whose bytes are decrypted one sector at a time with the envelope key.
 */
using System;
using System.IO;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container.Streams
{
	internal class EnvelopeStream : ReadOnlyStreamWrapper
	{
		private readonly Secret _key;
		private readonly EnvelopeReserved _envelope;
		private readonly IEnvironmentProvider _environment = new DefaultEnvironment();
		private readonly long _dataStart;
		private readonly int _sectorSize;
		private readonly long _length;
		private long _position;
		private long _sectorIndex = -1;
		private byte[] _sector;

		public EnvelopeStream(Secret envelopeKey, Stream envelopedStream, bool keepOpen)
			: base(envelopedStream, keepOpen)
		{
			_key = envelopeKey;
			using (var reader = new ChunkReader(envelopedStream, EncryptionAlgorithmId.None, null, _environment))
			{
				if (!reader.ReadNextChunkHeader())
					throw new ContainerCorruptedException("No header found");
				if (reader.ChunkHeader.Type != ChunkType.EnvelopedUnencryptedHeader)
					throw new UnsupportedContainerFormatException("Not an envelope");
				_envelope = ContainerUnencryptedHeader.Read(reader).Envelope;
			}
			_dataStart = envelopedStream.Position;
			_sectorSize = 1 << _envelope.SectorSizePower2;
			_length = (_envelope.SectorCount - 1) * _sectorSize + _envelope.LastSectorSize;
		}

		public override bool CanSeek => true;

		public override bool CanWrite => false;

		public override long Length => _length;

		public override long Position
		{
			get { return _position; }
			set { _position = value; }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			if (origin == SeekOrigin.Current)
				offset += _position;
			else if (origin == SeekOrigin.End)
				offset += _length;
			return _position = offset;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_position >= _length || count <= 0)
				return 0;

			long index = _position / _sectorSize;
			if (index != _sectorIndex)
			{
				int plain = index == _envelope.SectorCount - 1 ? _envelope.LastSectorSize : _sectorSize;
				long stored = AlgorithmId.EstimateEncryptedSize(_envelope.EncryptionId, _sectorSize);
				_parentStream.Position = _dataStart + index * stored;
				var part = new StreamPartReader(_parentStream, AlgorithmId.EstimateEncryptedSize(_envelope.EncryptionId, plain), true);
				using (var decrypt = new EncryptorDecryptorFilterStream(part, false, false, _envelope.EncryptionId, _key, _environment))
					_sector = Util.ReadBytes(decrypt, plain);
				_sectorIndex = index;
			}

			int inSector = (int)(_position - index * _sectorSize);
			int n = Math.Min(count, _sector.Length - inSector);
			Buffer.BlockCopy(_sector, inSector, buffer, offset, n);
			_position += n;
			return n;
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}
	}
}
