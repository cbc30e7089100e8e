/*
 * Numbers the chunk kinds as 16-bit values: Error is zero, the named kinds run from 1 to 9, and
 * User is 256.
 */
namespace Obrabex.Sdx.Container.Details
{
	internal enum ChunkType : ushort
	{
		Error = 0,
		UnencryptedHeader = 1,
        EncryptedData = 2,
        File = 3,
        Directory = 4,
        RootDirectory = 5,
        FileData = 6,
        TransactionInfo = 7,
        EnvelopedUnencryptedHeader = 8,
        UnencryptedHeaderWithExtensions = 9,
		User = 256
	}
}
