/*
 * Extends INode with child listing, lookup by name or id, deletion and creation. Each create
 * method has an overload that also takes an explicit node id, and allowDuplicateFiles defaults to
 * false.
 */
using System.Collections.Generic;

namespace Obrabex.Sdx.Container
{
	public interface IDirectoryNode : INode
	{
		IEnumerable<INode> Entries { get; }
        IEnumerable<INode> EntriesRecursive { get; }

        object SourceHint { get; }
		INode FindChild(string filename);
		[System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool")]
		bool ContainsChild(uint nodeId);
		bool DeleteChild(uint nodeId);

		IFileNode CreateFile(string targetName, bool allowDuplicateFiles = false);
		IDirectoryNode CreateSubdirectory(string directoryName, object sourceHint);
        IFileNode CreateFile(uint nodeId, string targetName, bool allowDuplicateFiles = false);
        IDirectoryNode CreateSubdirectory(uint nodeId, string directoryName, object sourceHint);
	}
}
