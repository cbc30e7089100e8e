/*
 * Lets callers update a node's directory entry and open a stream of that node.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Obrabex.Sdx.Container
{
	public interface IInfoProvider
	{
		void UpdateDirectoryEntry(INode node, IStreamInfo streamInfo, object sourceHint);
		Stream Open(INode node, IStreamInfo streamInfo, object sourceHint);
	}
}
