/*
 * A fixed-size FIFO byte buffer. Writes append at _tail and reads consume from _head, and both
 * wrap at the end of the array. One slot always stays empty so that head == tail means empty,
 * which is why the array has size+1 entries and Capacity is size. Writing more than the free space
 * throws, and reading when empty returns 0 or -1. Seeking is not supported, and Dispose zeroes the
 * bytes.
 */
using System;
using System.IO;

namespace Obrabex.Sdx.Container.Streams
{
	public class CircularMemoryStream : Stream
	{
		private byte[] _buf;
		private int _head;
		private int _tail;

		public CircularMemoryStream(int size)
		{
			_buf = new byte[size + 1];
		}

		public int Capacity => _buf.Length - 1;
		public override bool CanRead => true;

		public override bool CanSeek => false;

		public override bool CanWrite => true;

		public override void Flush()
		{
		}

		/// <summary>
		/// Example: array length 9 (capacity 8), head 6, tail 2 gives 2 + 9 - 6 = 5 stored bytes.
		/// </summary>
		public override long Length => _tail >= _head ? (_tail - _head) : (_tail + _buf.Length - _head);

		public override long Position
		{
			get
			{
				throw new NotSupportedException();
			}
			set
			{
				throw new NotSupportedException();
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && _buf != null)
				Array.Clear(_buf, 0, _buf.Length);
			base.Dispose(disposing);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			int c = 0;

			// When the data wraps, the first pass copies from head to the end of the array and
			// then moves head back to 0.
			if (_tail < _head)
			{
				int l = Math.Min(count, _buf.Length - _head);
				if (l > 0)
				{
					Buffer.BlockCopy(_buf, _head, buffer, offset, l);
					c += l;
					offset += l;
					count -= l;
					_head += l;
					if (_head >= _buf.Length)
						_head = 0;
				}
			}

			// The second pass copies the contiguous part up to tail, including the part left over
			// after a wrap in the first pass.
			if (count > 0 && _tail > _head)
			{
				int l = Math.Min(count, _tail - _head);
				Buffer.BlockCopy(_buf, _head, buffer, offset, l);
				c += l;
				offset += l;
				count -= l;
				_head += l;
			}

			return c;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			int l;

			if (_tail >= _head)
			{
				// When head is 0, writing stops one slot before the end so tail cannot wrap onto
				// head. Example: length 9, head 0, tail 3, count 10 gives l = 9-3-1 = 5, and tail
				// becomes 8.
				l = Math.Min(count, _buf.Length - _tail - (_head == 0 ? 1 : 0));
				Buffer.BlockCopy(buffer, offset, _buf, _tail, l);
				_tail += l;
				count -= l;
				offset += l;
				if (_tail == _buf.Length)
					_tail = 0;
			}

			if (count <= 0)
				return;

			// After a wrap, free space runs from tail up to one slot before head.
			l = Math.Min(count, _head - _tail - 1);
			if (l > 0)
			{
				Buffer.BlockCopy(buffer, offset, _buf, _tail, l);
				_tail += l;
				count -= l;
			}

			// Bytes already copied stay in the buffer when this throws.
			if (count != 0)
				throw new InvalidOperationException("Buffer is full");
		}

		public override int ReadByte()
		{
			int b = -1;

			if (_tail < _head)
			{
				b = _buf[_head++];
				if (_head >= _buf.Length)
					_head = 0;
			}
			else if (_tail != _head)
				b = _buf[_head++];

			return b;
		}

		public override void WriteByte(byte value)
		{
			// This check comes first, so the branches below always have room for the byte.
			if (Length >= Capacity)
				throw new InvalidOperationException("Buffer is full");

			if (_tail >= _head)
			{
				_buf[_tail++] = value;

				if (_tail == _buf.Length)
					_tail = 0;
			}
			else if (_tail < _head - 1)
				_buf[_tail++] = value;
		}
	}
}
