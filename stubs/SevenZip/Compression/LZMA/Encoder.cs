// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA.Encoder: takes the SDK's coder properties
// and compresses with SharpCompress's LZMA encoder. SharpCompress fixes the literal and position
// bits at lc=3, lp=0, pb=2 and uses the bt4 match finder; other values are refused.
using System;
using System.IO;
using SharpCompress.Compressors.LZMA;

namespace SevenZip.Compression.LZMA
{
	public class Encoder
	{
		int _dictionarySize = 1 << 22;
		int _numFastBytes = 32;
		bool _endMarker;

		public void SetCoderProperties(CoderPropID[] propIDs, object[] properties)
		{
			for (int i = 0; i < propIDs.Length; i++)
			{
				var value = properties[i];
				switch (propIDs[i])
				{
					case CoderPropID.DictionarySize: _dictionarySize = (int)value; break;
					case CoderPropID.NumFastBytes: _numFastBytes = (int)value; break;
					case CoderPropID.EndMarker: _endMarker = (bool)value; break;
					case CoderPropID.LitContextBits: require(value, 3); break;
					case CoderPropID.LitPosBits: require(value, 0); break;
					case CoderPropID.PosStateBits: require(value, 2); break;
					case CoderPropID.MatchFinder:
						if (!string.Equals((string)value, "bt4", StringComparison.OrdinalIgnoreCase))
							throw new ArgumentException("Only the bt4 match finder is available");
						break;
					case CoderPropID.Algorithm: break;
				}
			}
		}

		static void require(object value, int supported)
		{
			if ((int)value != supported)
				throw new ArgumentException("Only " + supported + " is available for this property");
		}

		// The SDK's 5 property bytes: (pb * 5 + lp) * 9 + lc, then the dictionary size.
		public void WriteCoderProperties(Stream outStream)
		{
			var props = new byte[5];
			props[0] = (2 * 5 + 0) * 9 + 3;
			BitConverter.TryWriteBytes(new Span<byte>(props, 1, 4), _dictionarySize);
			outStream.Write(props, 0, props.Length);
		}

		// Compresses inSize bytes of inStream (all of it when inSize is -1) to outStream; outSize is
		// not needed by the encoder, as in the SDK.
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize)
		{
			using (var lzma = LzmaStream.Create(new LzmaEncoderProperties(_endMarker, _dictionarySize, _numFastBytes), false, outStream))
			{
				var buffer = new byte[81920];
				long left = inSize < 0 ? long.MaxValue : inSize;
				int read;
				while (left > 0 && (read = inStream.Read(buffer, 0, (int)Math.Min(buffer.Length, left))) > 0)
				{
					lzma.Write(buffer, 0, read);
					left -= read;
				}
			}
		}
	}
}
