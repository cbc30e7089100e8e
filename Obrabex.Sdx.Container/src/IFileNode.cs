/*
 * Adds a nullable uncompressed length to INode, so the length may be left unknown.
 */
using System.Diagnostics.CodeAnalysis;

namespace Obrabex.Sdx.Container
{
	[SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly", Justification="Maintain backwards compatibility")]
	public interface IFileNode : INode
	{
		long? LengthUncompressed { get; set; }
	}
}
