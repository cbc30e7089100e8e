// Stand-in for the LZMA SDK's SevenZip.CoderPropID (only the properties the project sets).
namespace SevenZip
{
	public enum CoderPropID
	{
		DictionarySize,
		PosStateBits,
		LitContextBits,
		LitPosBits,
		NumFastBytes,
		MatchFinder,
		Algorithm,
		EndMarker
	}
}
