/*
 * Keeps a directory's entries as an ordered list of node IDs and resolves them through the
 * container, skipping IDs that no longer resolve. Name lookups go through an index that is built
 * lazily and dropped after every change. Each mutating method calls throwNotWritable first, and
 * new children are registered with the container's current transaction. The serialized form is the
 * entry header followed by the count and the IDs, which the stream constructor reads back.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    // This is a smashstream-internal type and should not be used directly.
    internal class DirectoryNode : Node, IDirectoryNode
    {
        // Node IDs of the entries, in the order they were added.
        private readonly List<uint> _children = new List<uint>();

        // Normalized entry name -> node ID, built on first lookup and dropped on rename or removal.
        private Dictionary<string, uint> _nameIndex;

        /// <summary>
        /// Opaque object kept from creation and carried into copies; WriteDirectoryEntry does not
        /// write it, so directories read from a stream have null here.
        /// </summary>
        private readonly object _sourceHint;

        // Constructor for new directories.
        public DirectoryNode(Container container, uint nodeId, string name, bool editable, object sourceHint) :
            base(container, nodeId, name, editable)
        {
            _sourceHint = sourceHint;
            Attributes = FileAttributes.Directory;
            // One clock reading sets all three timestamps, so they are equal.
            CreationTimeUtc = LastAccessTimeUtc = ModificationTimeUtc = container.EnvironmentProvider.GetCurrentTimeUtc();
        }

        // Constructor for existing directories: the entry count and the entries' node IDs follow the header.
        internal DirectoryNode(Container container, Stream input, byte[] tempBuf) :
            base(container, input, tempBuf)
        {
            // The count is followed by exactly that many 32-bit IDs, the layout
            // WriteDirectoryEntry writes.
            var count = Util.ReadUInt32(input);
            for (uint i = 0; i < count; i++)
                _children.Add(Util.ReadUInt32(input));
        }

        protected DirectoryNode(DirectoryNode d) : base(d)
        {
            // The ID list is copied, so adding to the copy leaves the original's list unchanged;
            // the name index is not copied and is rebuilt on the copy's first lookup.
            _children.AddRange(d._children);
            _sourceHint = d._sourceHint;
        }

        public object SourceHint
        {
            get { return _sourceHint; }
        }

        public IEnumerable<INode> Entries
        {
            get
            {
                // The snapshot lets callers add or delete children while enumerating.
                foreach (var id in _children.ToArray())
                {
                    var n = _container.FindNode(id);
                    if (n != null)
                        yield return n;
                }
            }
        }

        public IEnumerable<INode> EntriesRecursive
        {
            get
            {
                foreach (var n in Entries)
                {
                    yield return n;
                    // Pre-order: a directory is yielded before its descendants, so for b
                    // containing c, followed by d, the order is b, c, d.
                    var d = n as DirectoryNode;
                    if (d != null)
                        foreach (var c in d.EntriesRecursive)
                            yield return c;
                }
            }
        }

        public INode FindChild(string filename)
        {
            if (_nameIndex == null)
            {
                // Keys are normalized with the container's IgnoreCase setting, so an ordinal
                // comparison on them is enough.
                var index = new Dictionary<string, uint>(StringComparer.Ordinal);
                foreach (var n in Entries)
                {
                    var key = NormalizedName.Normalize(n.Name, _container.IgnoreCase);
                    // With duplicate names, only the earliest-added entry is indexed and returned.
                    if (!index.ContainsKey(key))
                        index.Add(key, n.NodeId);
                }
                _nameIndex = index;
            }
            uint id;
            // The found ID still goes through FindNode, which may return null.
            if (_nameIndex.TryGetValue(NormalizedName.Normalize(filename, _container.IgnoreCase), out id))
                return _container.FindNode(id);
            return null;
        }

        public bool ContainsChild(uint nodeId)
        {
            return _children.Contains(nodeId);
        }

        public bool DeleteChild(uint nodeId)
        {
            throwNotWritable();

            // Remove drops only the first occurrence; when the ID is absent, nothing is changed.
            if (!_children.Remove(nodeId))
                return false;
            _nameIndex = null;
            _container.CurrentTransaction.ClearParentCache(nodeId);
            return true;
        }

        public IFileNode CreateFile(string targetName, bool allowDuplicateFiles = false)
        {
            // The ID is drawn from the current transaction; the overload below accepts an explicit
            // one.
            return CreateFile(_container.CurrentTransaction.GenerateNewNodeId(), targetName, allowDuplicateFiles);
        }

        public IFileNode CreateFile(uint nodeId, string targetName, bool allowDuplicateFiles = false)
        {
            throwNotWritable();
            // FindChild searches every entry, so a file also clashes with a subdirectory of the
            // same normalized name.
            if (!allowDuplicateFiles && FindChild(targetName) != null)
                throw new InvalidOperationException("File already exists");

            var f = new FileNode(_container, nodeId, targetName, true);
            addChild(f);
            return f;
        }

        public IDirectoryNode CreateSubdirectory(string directoryName, object sourceHint)
        {
            return CreateSubdirectory(_container.CurrentTransaction.GenerateNewNodeId(), directoryName, sourceHint);
        }

        public IDirectoryNode CreateSubdirectory(uint nodeId, string directoryName, object sourceHint)
        {
            throwNotWritable();
            // Unlike files, subdirectories have no option that allows duplicates.
            if (FindChild(directoryName) != null)
                throw new InvalidOperationException("Directory already exists");

            var d = new DirectoryNode(_container, nodeId, directoryName, true, sourceHint);
            addChild(d);
            return d;
        }

        private void addChild(Node n)
        {
            // The node is registered with the transaction, then listed, and the index is dropped
            // so the next lookup sees the new name.
            _container.CurrentTransaction.AddObject(n);
            _children.Add(n.NodeId);
            _nameIndex = null;
        }

        // Called by a child's Name setter.
        internal void OnChildRenameOrRemove(string oldName, string newName)
        {
            // The whole index is invalidated and rebuilt on the next FindChild.
            _nameIndex = null;
        }

        internal void ChildToParent(Dictionary<uint, uint> c2p)
        {
            // An ID that appears in several directories ends up mapped to whichever directory was
            // processed last.
            foreach (var id in _children)
                c2p[id] = NodeId;
        }

        public override bool EveryNode(NodeCallback callback, object param)
        {
            // A false from the callback stops the whole walk, and the false is passed up through
            // every level.
            if (!callback(this, param))
                return false;
            foreach (var n in Entries)
            {
                if (!n.EveryNode(callback, param))
                    return false;
            }
            return true;
        }

        internal override void CopyRecursivelyTo(Transaction transaction)
        {
            // The copy of this directory is added before its children, and children that no longer
            // resolve are skipped.
            transaction.AddObject(DeepCopy());
            foreach (var id in _children)
            {
                var n = _container.FindNode(id);
                if (n != null)
                    n.CopyRecursivelyTo(transaction);
            }
        }

        public override Node DeepCopy()
        {
            return new DirectoryNode(this);
        }

        internal override void WriteDirectoryEntry(Stream output, ContainerWriteOptions options)
        {
            // The payload is the count plus one 4-byte ID per child; three children give 4 + 12 =
            // 16 bytes.
            WriteDirectoryEntryHeader(output, ChunkType.Directory, 4 + 4 * _children.Count, options);

            Util.Write(output, (uint)_children.Count);
            foreach (var id in _children)
                Util.Write(output, id);
        }

        public override string ToString()
        {
            return String.Format("DirectoryNode(Name={0}, NodeId={1}, Entries[{2}]", Name, NodeId, _children.Count);
        }
    }
}
