/*
 * Collects editable node copies for one round of changes, keyed by node ID, and hands out new node
 * IDs above every ID it has seen. Node.ToWritable adds copies here. On save, WriteData writes
 * their stream bytes, the DirectoryGenerator writes their directory entries, and Merge moves them
 * into the container. Parent lookups use a child-to-parent map built on first use from the
 * directories in the log and dropped whenever a node is added.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    /// <summary>
    /// Class handles transaction log. A <see cref="Container"/> can have only one <see cref="Transaction"/> at time
    /// and this transaction can be rolled back or commited.
    /// </summary>
    internal class Transaction
    {
        readonly Container _container;
        /// <summary>
        /// At most one node per ID; adding a node with an ID already present replaces the earlier
        /// copy.
        /// </summary>
        readonly Dictionary<uint, Node> _nodeMap = new Dictionary<uint, Node>();
        /// <summary>
        /// Child ID to parent ID cache. Null means it must be rebuilt, and a value of 0 means no
        /// parent.
        /// </summary>
        Dictionary<uint, uint> _parentNodes;
        /// <summary>
        /// Next ID to hand out, kept above every node ID added so far.
        /// </summary>
        uint _currentNodeId;

        /// <summary>
        /// Creates a new transaction log.
        /// </summary>
        /// <param name="container">Container which owns a log.</param>
        /// <param name="startNodeId">Smallest value of allocated ID for <see cref="Node"/>.</param>
        public Transaction(Container container, uint startNodeId)
        {
            this._container = container;
            this._currentNodeId = startNodeId;
        }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="c">Transaction log to copy.</param>
        public Transaction(Transaction c)
        {
            if (c == null)
                throw new ArgumentNullException("c");

            this._container = c._container;
            this._currentNodeId = c._currentNodeId;

            // Nodes are deep-copied so edits in the copy stay out of the source log. The parent
            // cache starts null and is rebuilt on demand.
            foreach (var p in c._nodeMap)
            {
                _nodeMap.Add(p.Key, p.Value.DeepCopy());
            }
        }

        /// <summary>
        /// Merges transaction log with the <see cref="Container"/>.
        /// </summary>
        public void Merge()
        {
            foreach (var p in _nodeMap)
            {
                // Streams are marked old before the nodes join the container, so afterwards their
                // data is read from stored offsets instead of from source hints.
                p.Value.MarkStreamsAsOld();
                _container.AddObject(p.Value);
            }

            // The log is emptied, so the same nodes cannot be merged twice.
            this._nodeMap.Clear();
        }

        /// <summary>
        /// Adds the existing file or directory to the transation log.
        /// </summary>
        /// <param name="entry">File or directory descriptor.</param>
        public void AddObject(Node entry)
        {
            this._parentNodes = null;
            this._nodeMap[entry.NodeId] = entry;

            // Example: with next ID 5, adding node 9 moves it to 10, while adding node 3 leaves it
            // at 5.
            if (_currentNodeId <= entry.NodeId)
                _currentNodeId = entry.NodeId + 1;
        }

        /// <summary>
        /// Generates new node ID value.
        /// </summary>
        /// <returns>Node ID for new <see cref="Node"/>.</returns>
        public uint GenerateNewNodeId()
        {
            return this._currentNodeId++;
        }

        /// <summary>
        /// Finds file or directory in the log by its ID.
        /// </summary>
        /// <param name="nodeId">Node ID to find.</param>
        /// <returns>File or directory object or null if not found.</returns>
        public Node FindNode(uint nodeId)
        {
            Node n;
            if (_nodeMap.TryGetValue(nodeId, out n))
            {
                return n;
            }

            return null;
        }

        public IDirectoryNode FindParent(uint nodeId)
        {
            // ID 1 is treated as having no parent; it is also the one node the directory generator
            // writes without a parent entry.
            if (nodeId == 1)
                return null;
            if (_parentNodes == null)
            {
                _parentNodes = new Dictionary<uint, uint>();
                ChildToParent(_parentNodes);
            }
            uint x;
            Node n;
            // Only a parent that is itself in this log is returned; a parent held only by the
            // container gives null here.
            if (_parentNodes.TryGetValue(nodeId, out x) && x != 0 && _nodeMap.TryGetValue(x, out n))
                return n.ToDirectory();
            return null;
        }

        internal void ChildToParent([NotNull] Dictionary<uint, uint> c2p)
        {
            foreach (var p in _nodeMap)
            {
                // Each DirectoryNode adds its own entries to c2p; other nodes add nothing.
                DirectoryNode d = p.Value as DirectoryNode;
                if (d != null)
                    d.ChildToParent(c2p);
            }
        }

        /// <summary>
        /// Writes data for modified files
        /// </summary>
        /// <param name="containerStream">Container stream in which</param>
        /// <param name="output">Stream to which this method writes data,s ee <see cref="IStreamProvider"/>.</param>
        public void WriteData(Stream containerStream, Stream output, 
            ICancelTrigger trigger, ContainerWriteOptions writeOptions)
        {
            foreach (var p in Util.SortNodeMap(_nodeMap, writeOptions))
            {
                p.WriteData(containerStream, output, trigger, writeOptions);
            }
        }

        /// <summary>
        /// Creates directory process callback.
        /// </summary>
        /// <returns>Instance of <see cref="IProcessedDataHandler"/>.</returns>
        public IProcessedDataHandler CreateDirectoryGenerator(ContainerWriteOptions options)
        {
            return new DirectoryGenerator(this, options);
        }

        internal void ClearParentCache(uint nodeId)
        {
            // is cache initialized
            if (_parentNodes != null)
                _parentNodes[nodeId] = 0;
        }

        private class DirectoryGenerator : IProcessedDataHandler
        {
            private readonly ContainerWriteOptions _options;
            private Transaction _transaction;

            public DirectoryGenerator(Transaction transaction, ContainerWriteOptions options)
            {
                _options = options;
                this._transaction = transaction;
            }

            public void Process(Stream output, long maxValue, ICancelTrigger cancel)
            {
                // Write version word
                uint versionWord = 0;

                // Bit 0 of the version word records IgnoreCase; all other bits stay zero.
                if (_transaction._container.IgnoreCase)
                    versionWord |= 1;

                Util.Write(output, versionWord);

                var parentMap = new Dictionary<uint, uint>();
                // The container's entries go in first, and the log's directories are added to the
                // same map after them.
                this._transaction._container.ChildToParent(parentMap);
                _transaction.ChildToParent(parentMap);

                foreach (Node node in Util.SortNodeMap(_transaction._nodeMap, _options))
                {
                    // Cancellation is checked between entries, so a cancel stops output at an
                    // entry boundary.
                    if (cancel != null)
                        cancel.ThrowIfCancelled();
                    // Nodes with no parent in the combined map, other than ID 1, are left out of
                    // the directory.
                    if (node.NodeId != 1 && !parentMap.ContainsKey(node.NodeId))
                        continue;
                    // write directory entry
                    node.WriteDirectoryEntry(output, _options);
                }
            }
        }
    }
}
