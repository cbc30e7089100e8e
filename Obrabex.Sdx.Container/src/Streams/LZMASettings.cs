/*
 * Holds LZMA encoder tuning values and applies them to an LZMA SDK encoder in a single call. The
 * match finder ("bt4") and the end marker (on) are fixed and cannot be changed through this class.
 */
using LzmaDotNet = SevenZip.Compression.LZMA;

namespace Obrabex.Sdx.Container.Streams
{
	public class LZMASettings
	{
		/// <summary>
		/// 1 &lt;&lt; 15 is 32768 bytes of dictionary.
		/// </summary>
		public int DictionarySize = 1 << 15;
		public int PosStateBits = 2;
		public int LitContextBits = 3;
		public int LitPosBits = 0;
		public int Algorithm = 2;
		public int NumFastBytes = 128;

		public void SetCoderProperties(LzmaDotNet.Encoder encoder)
		{
			//Set the properties
			var propIDs = new SevenZip.CoderPropID[]{
														   SevenZip.CoderPropID.DictionarySize,
														   SevenZip.CoderPropID.PosStateBits,
														   SevenZip.CoderPropID.LitContextBits,
														   SevenZip.CoderPropID.LitPosBits,
														   SevenZip.CoderPropID.Algorithm,
														   SevenZip.CoderPropID.NumFastBytes,
														   SevenZip.CoderPropID.MatchFinder,
														   SevenZip.CoderPropID.EndMarker
													   };

			// The values must line up one to one with propIDs, because the encoder pairs them by
			// position; reordering either array mismatches the properties.
			object[] properties = { DictionarySize, PosStateBits, LitContextBits, LitPosBits, Algorithm, NumFastBytes, "bt4", true };

			encoder.SetCoderProperties(propIDs, properties);
		}
	}
}
