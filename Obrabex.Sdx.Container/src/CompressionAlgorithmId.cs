/*
 * Lists the compression methods a stream can use, each stored as one byte.
 */
namespace Obrabex.Sdx.Container
{
    /// <summary>
    /// Compression algorithm for container.
    /// </summary>
    public enum CompressionAlgorithmId : byte
    {
        None = 0,
        GZip = 1,
        LZMA = 2,
        Deflate = 3,
        Flate = Deflate,
        Brotli = 4,
        SnappyCompression = 5,
    }
}
