// Stand-in for the LZMA SDK's SevenZip.Compression.LZMA.Decoder, handing on to SharpCompress's
// LZMA decoder.
using System.IO;

namespace SevenZip.Compression.LZMA
{
	public class Decoder
	{
		readonly SharpCompress.Compressors.LZMA.Decoder _decoder = new SharpCompress.Compressors.LZMA.Decoder();

		public void SetDecoderProperties(byte[] properties)
		{
			_decoder.SetDecoderProperties(properties);
		}

		// outSize -1 decodes up to the end marker.
		public void Code(Stream inStream, Stream outStream, long inSize, long outSize)
		{
			_decoder.Code(inStream, outStream, inSize, outSize, null);
		}
	}
}
