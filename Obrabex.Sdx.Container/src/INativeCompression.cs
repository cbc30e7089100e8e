/*
 * Declares a factory that wraps a parent stream in a compression stream chosen by algorithm name.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

using System.IO.Compression;

namespace Obrabex.Sdx.Container
{
	public interface INativeCompression
	{
		Stream CreateCompressionStream(string algorithmName, Stream parentStream, CompressionMode compressionMode, bool leaveOpen);
    }
}
