/*
 * Holds a transaction's UTC creation time and an opaque extra byte array; this object is passed to
 * header key callbacks and extension handlers.
 */
using System;

namespace Obrabex.Sdx.Container
{
	public class TransactionHeader
	{
		public DateTime CreationTimeUtc;
		public byte[] Extra;
	}
}
