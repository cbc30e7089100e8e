/*
 * The readable data of one stream of a node, as Node.OpenStream returns it: the stored bytes are
 * decrypted with the stream's key, decompressed and hashed on the way. At the end of the data the
 * hash must match the one the directory holds, else ContainerCorruptedException. The stream owns
 * the key and disposes it. Length is the uncompressed length when the node knows it.
 */
using System;
using System.IO;
using System.IO.Compression;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Details;

namespace Obrabex.Sdx.Container.Streams
{
	internal class ContainerReaderStream : ReadOnlyStreamWrapper
	{
		private readonly Secret _key;
		private readonly long? _length;
		private long _position;

		public ContainerReaderStream(Details.Container container, Stream input, bool leaveOpen, Secret key, IStreamInfo streamInfo, long? uncompressedLength)
		{
			_key = key;
			_length = uncompressedLength;
			var decrypt = new EncryptorDecryptorFilterStream(input, leaveOpen, false, streamInfo.AlgorithmId.EncryptionId, key, container.EnvironmentProvider);
			_parentStream = new CompressHashFilterStream(decrypt, false, CompressionMode.Decompress, streamInfo.AlgorithmId, streamInfo.Hash);
		}

		public override bool CanSeek => false;

		public override bool CanWrite => false;

		public override long Length => _length ?? throw new NotSupportedException();

		public override long Position
		{
			get { return _position; }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int read = _parentStream.Read(buffer, offset, count);
			_position += read;
			return read;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
			if (disposing && _key != null)
				_key.Dispose();
		}
	}
}
