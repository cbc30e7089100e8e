/*
 * Describes one named stream of a node: its algorithm, stored length, data availability, hash and
 * extra value. Open reads from the container stream and by default leaves that stream open.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Obrabex.Sdx.Container
{
	public interface IStreamInfo
	{
		INode Node { get; }
		string Name { get; set; }
		AlgorithmId AlgorithmId { get; }
		long? LengthInStorage { get; }
		bool IsDataAvailable { get; }
		[SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly")]
		byte[] Hash { get; set; }
		uint Extra { get; set; }
		object SourceHint { get; }

		Stream Open(Stream containerStream, bool leaveOpen = true);
	}
}
