/*
 * Base of the container's read-only filter streams: a byte is read through Read, writing is refused.
 */
using System;
using System.IO;

namespace Obrabex.Sdx.Container.Streams
{
	public abstract class ReadOnlyStreamWrapper : StreamWrapper
	{
		protected ReadOnlyStreamWrapper()
		{
		}

		protected ReadOnlyStreamWrapper(Stream parentStream, bool leaveOpen)
			: base(parentStream, leaveOpen)
		{
		}

		public override int ReadByte()
		{
			var b = new byte[1];
			return Read(b, 0, 1) == 1 ? b[0] : -1;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}

		public override void WriteByte(byte value)
		{
			throw new NotSupportedException();
		}
	}
}
