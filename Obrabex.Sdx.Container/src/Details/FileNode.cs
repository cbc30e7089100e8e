/*
 * Represents a file entry in the container's directory, adding one optional uncompressed length to
 * the shared Node data. New files get Normal attributes and the current time from the container's
 * environment provider. Existing files are read from the directory stream after the base
 * constructor has consumed the common part of the entry. On write, the length goes into an
 * eight-byte extra field, where -1 stands for an unknown length.
 */
using System;
using System.IO;

using Obrabex.Sdx.Container.Details;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    // This is a smashstream-internal type and should not be used directly.
    internal class FileNode : Node, IFileNode
    {
        /// <summary>
        /// Passed to WriteDirectoryEntryHeader so that the header records how many extra bytes
        /// follow it.
        /// </summary>
        const int s_extraSize = 8; // Length of LengthUncompressed field.

        // Constructor for new files.
        public FileNode(Container container, uint nodeId, string name, bool editable) : 
            base(container, nodeId, name, editable)
        {
            Attributes = FileAttributes.Normal;
            // A single clock reading is assigned to all three times, so they start out equal.
            CreationTimeUtc = LastAccessTimeUtc = ModificationTimeUtc = container.EnvironmentProvider.GetCurrentTimeUtc();
        }

        // Constructor for existing files.
        internal FileNode(Container container, Stream input, byte[] tempBuf) :
            base(container, input, tempBuf)
        {
            // This runs after the base constructor, so the stream is already positioned past the
            // common part of the entry.
            var lengthUncompressed = Util.ReadInt64(input, tempBuf);
            if (lengthUncompressed == -1)
                _lengthUncompressed = null;
            else
                _lengthUncompressed = lengthUncompressed;
        }

        protected FileNode (FileNode d) : base(d)
        {
            _lengthUncompressed = d._lengthUncompressed;
        }

        private long? _lengthUncompressed;
        public long? LengthUncompressed
        {
            get { return _lengthUncompressed; }
            set
            {
                // The base check runs first; if it throws, the stored length stays unchanged.
                throwNotWritable();
                _lengthUncompressed = value;
            }
        }

        internal override void CopyRecursivelyTo(Transaction transaction)
        {
            transaction.AddObject(DeepCopy());
        }

        protected override void SetUncompressedStreamSize(string streamName, long length)
        {
            // Only the unnamed default stream (null or empty name) sets the file's length, and
            // named streams leave it alone. This path writes the field directly and skips the
            // writability check.
            if (string.IsNullOrEmpty(streamName))
                _lengthUncompressed = length;
        }

        public override Node DeepCopy()
        {
            return new FileNode(this);
        }

        internal override void WriteDirectoryEntry(Stream output, ContainerWriteOptions options)
        {
            WriteDirectoryEntryHeader(output, ChunkType.File, s_extraSize, options);
            
            // A null length becomes -1, the same marker that the reading constructor turns back
            // into null.
            Util.Write(output, _lengthUncompressed != null ? _lengthUncompressed.Value : -1);
        }

        public override string ToString()
        {
            return String.Format("FileNode(Name={0}, NodeId={1}, Streams[{2}]", Name, NodeId, _streams.Count);
        }
    }
}
