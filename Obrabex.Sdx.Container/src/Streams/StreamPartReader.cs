/*
 * Reads at most a given number of bytes from the parent's current position, so that a reader of
 * one part of a container (a stream's data, an encrypted chunk header) cannot run into what
 * follows. Position counts the bytes read from the part.
 */
using System;
using System.IO;

namespace Obrabex.Sdx.Container.Streams
{
	public class StreamPartReader : ReadOnlyStreamWrapper
	{
		private readonly long _length;
		private long _position;

		public StreamPartReader(Stream parentStream, long length, bool leaveOpen)
			: base(parentStream, leaveOpen)
		{
			_length = length;
		}

		public override bool CanSeek => false;

		public override bool CanWrite => false;

		public override long Length => _length;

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
			count = (int)Math.Min(count, _length - _position);
			if (count <= 0)
				return 0;
			int read = _parentStream.Read(buffer, offset, count);
			_position += read;
			return read;
		}
	}
}
