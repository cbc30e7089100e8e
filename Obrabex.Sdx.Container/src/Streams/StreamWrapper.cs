/*
 * Base of the container's filter streams: every member hands on to the parent stream, so a derived
 * class overrides only what it changes. Dispose closes the parent unless leaveOpen was given.
 */
using System.IO;

namespace Obrabex.Sdx.Container.Streams
{
	public class StreamWrapper : Stream
	{
		protected Stream _parentStream;
		protected bool _leaveOpen;

		public StreamWrapper()
		{
		}

		public StreamWrapper(Stream parentStream, bool leaveOpen)
		{
			_parentStream = parentStream;
			_leaveOpen = leaveOpen;
		}

		public override bool CanRead => _parentStream.CanRead;

		public override bool CanSeek => _parentStream.CanSeek;

		public override bool CanWrite => _parentStream.CanWrite;

		public override long Length => _parentStream.Length;

		public override long Position
		{
			get { return _parentStream.Position; }
			set { _parentStream.Position = value; }
		}

		public override void Flush()
		{
			_parentStream.Flush();
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			return _parentStream.Read(buffer, offset, count);
		}

		public override int ReadByte()
		{
			return _parentStream.ReadByte();
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			return _parentStream.Seek(offset, origin);
		}

		public override void SetLength(long value)
		{
			_parentStream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			_parentStream.Write(buffer, offset, count);
		}

		public override void WriteByte(byte value)
		{
			_parentStream.WriteByte(value);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && !_leaveOpen && _parentStream != null)
				_parentStream.Dispose();
			base.Dispose(disposing);
		}
	}
}
