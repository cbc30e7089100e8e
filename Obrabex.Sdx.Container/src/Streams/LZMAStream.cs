/*
 * LZMA compression as a stream, in the LZMA SDK's plain format: the 5 coder property bytes, then
 * the compressed data closed by an end marker (LZMASettings turns it on), so no length is stored.
 * The SDK's coder works from a whole input stream to an output stream, so compression collects
 * what is written and codes it when the stream is disposed, and decompression decodes the parent
 * on the first read and then serves the result.
 */
using System;
using System.IO;
using System.IO.Compression;
using LzmaDotNet = SevenZip.Compression.LZMA;

namespace Obrabex.Sdx.Container.Streams
{
	public class LZMAStream : StreamWrapper
	{
		private readonly CompressionMode _mode;
		private MemoryStream _buffer;
		private bool _closed;

		public LZMAStream(Stream parentStream, CompressionMode mode, bool leaveOpen)
			: base(parentStream, leaveOpen)
		{
			_mode = mode;
		}

		public override bool CanRead => _mode == CompressionMode.Decompress;

		public override bool CanWrite => _mode == CompressionMode.Compress;

		public override bool CanSeek => false;

		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get { throw new NotSupportedException(); }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void Flush()
		{
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_mode != CompressionMode.Decompress)
				throw new NotSupportedException();

			if (_buffer == null)
			{
				var decoder = new LzmaDotNet.Decoder();
				decoder.SetDecoderProperties(Util.ReadBytes(_parentStream, 5));
				_buffer = new MemoryStream();
				decoder.Code(_parentStream, _buffer, -1, -1);
				_buffer.Position = 0;
			}
			return _buffer.Read(buffer, offset, count);
		}

		public override int ReadByte()
		{
			var b = new byte[1];
			return Read(b, 0, 1) == 1 ? b[0] : -1;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (_mode != CompressionMode.Compress)
				throw new NotSupportedException();

			if (_buffer == null)
				_buffer = new MemoryStream();
			_buffer.Write(buffer, offset, count);
		}

		public override void WriteByte(byte value)
		{
			Write(new[] { value }, 0, 1);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _mode == CompressionMode.Compress && !_closed)
			{
				_closed = true;
				var encoder = new LzmaDotNet.Encoder();
				new LZMASettings().SetCoderProperties(encoder);
				encoder.WriteCoderProperties(_parentStream);
				var input = _buffer ?? new MemoryStream();
				input.Position = 0;
				encoder.Code(input, _parentStream, input.Length, -1);
			}
			if (disposing && _buffer != null)
			{
				_buffer.Dispose();
				_buffer = null;
			}
			base.Dispose(disposing);
		}
	}
}
