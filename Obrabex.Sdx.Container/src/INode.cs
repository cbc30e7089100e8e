/*
 * Defines the node contract shared by files and directories: id, name, parent, attributes, UTC
 * timestamps, extra bytes and named streams. ToFile and ToDirectory convert a node to the
 * specialised interfaces, and ToWritable returns a node for editing. EveryNode walks nodes through
 * a NodeCallback that also receives a caller-supplied param.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Obrabex.Sdx.Container
{
    public delegate bool NodeCallback(INode node, object param);

	public interface INode
	{
		uint NodeId { get; }
		string Name { get; set; }
		bool IsWritable { get; }
		INode ToWritable();
		IContainer Container { get; }
		IDirectoryNode Parent { get; }
		FileAttributes Attributes { get; set; }
		DateTime CreationTimeUtc { get; set; }
		DateTime ModificationTimeUtc { get; set; }
		DateTime LastAccessTimeUtc { get; set; }
		byte[] Extra { get; set; }
		IEnumerable<IStreamInfo> Streams { get; }
		/// <summary>
		/// The name defaults to null, so FindStream() with no argument looks up a stream by a null
		/// name.
		/// </summary>
		IStreamInfo FindStream(string streamName = null);
		IStreamInfo AddStream(string streamName, object sourceHint, AlgorithmId algorithm, uint extra = 0);
		void DeleteAllStreams();
		void DeleteStream(string streamName);
		void RemoveStreamsData();
		IFileNode ToFile();
		IDirectoryNode ToDirectory();
        bool EveryNode(NodeCallback callback, object param);
	}
}
