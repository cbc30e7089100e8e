/*
 * Holds the shared state of a file or directory in the container: its name, attributes, times,
 * extra bytes and a map of named data streams. It also has the logic to load that state from a
 * directory stream and write it back. A node read from the container is read-only; ToWritable
 * makes an editable deep copy and registers it in the container's current transaction, and every
 * mutator calls throwNotWritable first. On save, WriteData places each stream's bytes in the
 * output and records their offsets, lengths and hashes; WriteDirectoryEntryHeader writes those
 * values and throws if a required hash is still missing. Stream lookups pass names through
 * NormalizedName so that keys follow the container's IgnoreCase setting.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using System.IO;
using System.Text;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Streams;
using System.Linq;

namespace Obrabex.Sdx.Container.Details
{
    /// <summary>
    /// Common implementation of file and directory classes.
    /// </summary>
    internal abstract class Node : INode
    {
        /// <summary>
        /// String of characters with are not allowed in the file name.
        /// </summary>
        private static readonly char[] s_notAllowedCh = 
            (new String(Path.GetInvalidFileNameChars()) 
            + ";:<>/\\*?\"\0\t\n\r\u202A\u202D\u202B\u202E\u202C\u2066\u2067\u2068\u2069").ToCharArray();

        /// <summary>
        /// Streams keyed by normalized name, while StreamDetails.Name keeps the name as given. With
        /// IgnoreCase, a stream added as "Data" has key "DATA" but Name "Data". Ordinal comparison
        /// is enough because any case folding is already in the key.
        /// </summary>
        protected readonly Dictionary<string, StreamDetails> _streams = new Dictionary<string, StreamDetails>(StringComparer.Ordinal);
        /// <summary>
        /// Fixed for the node's lifetime and shared by every copy; ToWritable and the transaction
        /// find a node's editable copy by this ID.
        /// </summary>
        protected readonly uint _nodeId;

        /// <summary>
        /// Raw FileAttributes bits as stored in the node header.
        /// </summary>
        uint _attributes = 0;
        /// <summary>
        /// Times are kept as UTC file-time ticks, the form read from and written to the header; the
        /// DateTime properties convert on every access.
        /// </summary>
        long _creationTimeUtc;
        long _lastAccessTimeUtc;
        long _modificationTimeUtc;

        protected readonly Container _container;

        /// <summary>
        /// False for nodes loaded read-only; set to true for copies made by ToWritable. Every
        /// mutator checks it through throwNotWritable.
        /// </summary>
        bool _isEditable;
        /// <summary>
        /// Always passed through secure first, so with SecureNodeNames on it holds none of the
        /// disallowed characters.
        /// </summary>
        string _name;
        /// <summary>
        /// Extra data associated with this node.
        /// </summary>
        protected byte[] _extra;

        /// <summary>
        /// Creates new node from the data loaded from the <see cref="Container"/>.
        /// </summary>
        /// <param name="container">Container the node belongs to.</param>
        /// <param name="nodeId">ID of the node.</param>
        /// <param name="name">Name of the node.</param>
        /// <param name="editable">Can be requested for write operations.</param>
        protected Node(Container container, uint nodeId, string name, bool editable)
        {
            // _container must be assigned before secure is called, because secure reads the
            // container's SecureNodeNames.
            _container = container;
            _isEditable = editable;
            _name = secure(name);
            _nodeId = nodeId;
        }

        /// <summary>
        /// Creates a copy of given <see cref="Node"/> object.
        /// </summary>
        /// <param name="other">Existing node of file.</param>
        protected Node([NotNull] Node other)
        {
            _container = other._container;
            _attributes = other._attributes;

            _creationTimeUtc = other._creationTimeUtc;
            _lastAccessTimeUtc = other._lastAccessTimeUtc;
            _modificationTimeUtc = other._modificationTimeUtc;

            _isEditable = other._isEditable;
            // The name goes through secure again, which needs _container to be assigned first, as
            // it is at the top.
            _name = secure(other._name);
            _nodeId = other._nodeId;

            // The extra array reference is shared with the source node. The Extra setter assigns a
            // new clone rather than writing into the array, so a later set on either node does not
            // alter the other.
            _extra = other._extra;

            // copy streams
            if (other._streams != null)
            {
                foreach (var p in other._streams)
                {
                    // Each StreamDetails is copied, with its hash cloned, so stream edits on the
                    // copy leave the original node's details untouched.
                    _streams.Add(p.Key, new StreamDetails(p.Value));
                }
            }
        }

        /// <summary>
        /// Load existing node from the container's stream directory.
        /// </summary>
        /// <param name="container">Container.</param>
        /// <param name="input">Directory stream.</param>
        /// <param name="tempBuf">Shared temporary buffer. See <see cref="Util.MiscBufferSize"/>.</param>
        protected Node(Container container, [NotNull] Stream input, [NotNull] byte[] tempBuf)
        {
            // _container is set first because secure, applied to the name below, reads it.
            this._container = container;

            // The entry is read in the order WriteDirectoryEntryHeader writes it: node header,
            // UTF-8 name, optional extra bytes, then StreamCount stream records.
            NodeHeader header = NodeHeader.Read(input, tempBuf);
            _attributes = header.Attributes;

            _creationTimeUtc = header.CreationTimeUtc;
            _lastAccessTimeUtc = header.LastAccessTimeUtc;
            _modificationTimeUtc = header.ModificationTimeUtc;

            _nodeId = header.NodeId;

            byte[] filenameUtf8 = new byte[header.NameLength];
            Util.ReadBuffer(input, filenameUtf8, 0, header.NameLength);
            _name = secure(Encoding.UTF8.GetString(filenameUtf8));

            if (header.ExtraDataLength > 0)
            {
                _extra = new byte[header.ExtraDataLength];
                Util.ReadBuffer(input, _extra, 0, header.ExtraDataLength);
            }

            // Each stream record is a StreamRef, a 4-byte extra value, a UTF-8 name of NameLength
            // bytes, and HashSize hash bytes when the algorithm carries a hash.
            for (int i = 0; i < header.StreamCount; i++)
            {
                var stream = new StreamDetails();

                // Read stream ref
                var streamRef = StreamRef.Read(input, tempBuf);
                stream.Extra = Util.ReadUInt32(input);

                // Read stream name
                string streamName = string.Empty;
                if (streamRef.NameLength > 0)
                {
                    filenameUtf8 = new byte[streamRef.NameLength];
                    Util.ReadBuffer(input, filenameUtf8, 0, streamRef.NameLength);
                    streamName = Encoding.UTF8.GetString(filenameUtf8);
                }
                stream.Name = streamName;

                stream.StreamLength = streamRef.StreamLength;
                stream.StreamOffset = streamRef.StreamOffset;
                stream.Algorithm = streamRef.Algorithm;
                // Loaded streams already have their bytes in the container at StreamOffset, so
                // OpenStream reads them from there rather than through the InfoProvider.
                stream.IsNew = false;

                int hashSize = stream.Algorithm.HashSize;
                if (hashSize > 0)
                {
                    var hash = new byte[hashSize];
                    Util.ReadBuffer(input, hash, 0, hashSize);
                    stream.Hash = hash;
                }

                // The stored name is used directly as the key, since the writer stores the
                // dictionary key, which is already normalized. A name repeated within one entry
                // makes Add throw.
                _streams.Add(streamName, stream);

            }
        }

        /// <summary>
        /// Contains the <see cref="NodeId"/> value. It is unique in each <see cref="Container"/>.
        /// </summary>
        public uint NodeId
        {
            get
            {
                return _nodeId;
            }
        }

        /// <summary>
        /// Object's name.
        /// </summary>
        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                // Read-only nodes fail here before anything changes. After the rename, the parent
                // directory gets the old name and the value as given through
                // OnChildRenameOrRemove.
                throwNotWritable();
                var oldname = _name;
                _name = secure(value);
                var p = Parent as DirectoryNode;
                if (p != null)
                    p.OnChildRenameOrRemove(oldname, value);
            }
        }

        /// <summary>
        /// With SecureNodeNames on, every disallowed character is replaced with '_'. Each pass
        /// replaces all occurrences of the first bad character found, so the loop ends after one
        /// pass per distinct bad character. For example, "a:b*c:" becomes "a_b*c_" and then
        /// "a_b_c_". Null is returned unchanged.
        /// </summary>
        private string secure(string value)
        {
            if (_container.SecureNodeNames & value != null)
            {
                int i;
                while ((i = value.IndexOfAny(s_notAllowedCh)) != -1)
                {
                    value = value.Replace(value[i], '_');
                }
            }
            return value;
        }

        /// <summary>
        /// Gets the <see cref="Container"/> which owns this node.
        /// </summary>
        public IContainer Container
        {
            get
            {
                return _container;
            }
        }

        public IDirectoryNode Parent
        {
            get
            {
                // The parent is looked up by ID through the container on every call; the node
                // keeps no parent reference.
                return _container.FindParent(_nodeId);
            }
        }

        public FileAttributes Attributes
        {
            get
            {
                return (FileAttributes)_attributes;
            }
            set
            {
                // Setting the current value is allowed even on a read-only node; only a real
                // change calls throwNotWritable.
                if ((uint)value != _attributes)
                {
                    throwNotWritable();

                    _attributes = (uint)value;
                }
            }
        }

        public DateTime CreationTimeUtc
        {
            get
            {
                return DateTime.FromFileTimeUtc(_creationTimeUtc);
            }
            set
            {
                long t = value.ToFileTimeUtc();
                // The comparison is made after conversion to file time, so an equal value is a
                // no-op and passes on read-only nodes. ToFileTimeUtc throws for values before the
                // file-time epoch.
                if (t != _creationTimeUtc)
                {
                    throwNotWritable();

                    _creationTimeUtc = t;
                }
            }
        }

        public DateTime ModificationTimeUtc
        {
            get
            {
                return DateTime.FromFileTimeUtc(_modificationTimeUtc);
            }
            set
            {
                long t = value.ToFileTimeUtc();
                // Same no-op rule as CreationTimeUtc.
                if (t != _modificationTimeUtc)
                {
                    throwNotWritable();

                    _modificationTimeUtc = t;
                }
            }
        }

        public DateTime LastAccessTimeUtc
        {
            get
            {
                return DateTime.FromFileTimeUtc(_lastAccessTimeUtc);
            }
            set
            {
                long t = value.ToFileTimeUtc();
                // Same no-op rule as CreationTimeUtc.
                if (t != _lastAccessTimeUtc)
                {
                    throwNotWritable();

                    _lastAccessTimeUtc = t;
                }
            }
        }

        public IEnumerable<IStreamInfo> Streams
        {
            get
            {
                // Each enumeration builds fresh StreamInfo snapshots, which do not follow later
                // changes to the stream.
                foreach (var pair in _streams)
                {
                    yield return pair.Value.CreateStreamInfo(this);
                }
            }
        }

        public byte[] Extra
        {
            get
            {
                return _extra;
            }
            set
            {
                throwNotWritable();

                // A private clone is stored, so later changes to the caller's array have no
                // effect; null clears the extra data.
                this._extra = value == null ? value : (byte[])value.Clone();
            }
        }

        public IStreamInfo FindStream(string streamName)
        {
            // Returns null for an unknown name, whereas OpenStream and SetStreamExtra throw
            // FileNotFoundException.
            string n = NormalizedName.Normalize(streamName, _container.IgnoreCase);
            StreamDetails s;
            if (_streams.TryGetValue(n, out s))
            {
                return s.CreateStreamInfo(this);
            }
            return null;
        }

        public void DeleteAllStreams()
        {
            throwNotWritable();

            _streams.Clear();
        }

        public void DeleteStream(string streamName)
        {
            throwNotWritable();

            string n = NormalizedName.Normalize(streamName, _container.IgnoreCase);
            // Removing a name that is not present is silently ignored.
            _streams.Remove(n);
        }

        public void RemoveStreamsData()
        {
            throwNotWritable();

            // Offset and length -1 mark each stream as holding no data. OpenStream then returns
            // null for old streams, and WriteData skips copying them. IsNew is untouched, so new
            // streams still read from their source.
            foreach (var p in _streams)
            {
                p.Value.StreamOffset = -1;
                p.Value.StreamLength = -1;
            }
        }

        public IStreamInfo AddStream(string streamName, object sourceHint, AlgorithmId sp, uint extra)
        {
            throwNotWritable();

            string n = NormalizedName.Normalize(streamName, _container.IgnoreCase);

            // remove old
            _streams.Remove(n);

            // add new
            var nsi = new StreamDetails() { Name = streamName, SourceHint = sourceHint, Algorithm = sp, Extra = extra };
            // The new details keep IsNew true and offset -1, so their bytes come from the
            // InfoProvider using sourceHint until they are written and the transaction merged.
            _streams.Add(n, nsi);
            return nsi.CreateStreamInfo(this);
        }

        public bool IsWritable
        {
            get
            {
                return _isEditable;
            }
        }

        public string ToNormalizedName()
        {
            return NormalizedName.Normalize(_name, _container.IgnoreCase);
        }

        public INode ToWritable()
        {
            if (_isEditable)
            {
                return this;
            }

            // find object copy in current transaction log
            var other = _container.CurrentTransaction.FindNode(_nodeId);
            if (other != null)
                return other;

            // create and add copy to current transaction log
            var nobj = DeepCopy();
            // _isEditable must be set before the time setters below, because they call
            // throwNotWritable.
            nobj._isEditable = true;
            // Both times take the current time from EnvironmentProvider, so the copy shows as
            // accessed and modified now.
            nobj.LastAccessTimeUtc = nobj.ModificationTimeUtc = _container.EnvironmentProvider.GetCurrentTimeUtc();

            // Registering the copy makes the transaction drop its parent cache and move its next
            // free ID past this node's ID.
            _container.CurrentTransaction.AddObject(nobj);
            return nobj;
        }

        public IFileNode ToFile()
        {
            return this as IFileNode;
        }

        public IDirectoryNode ToDirectory()
        {
            return this as IDirectoryNode;
        }

        public abstract Node DeepCopy();

        public virtual bool EveryNode(NodeCallback callback, object param)
        {
            // The base case visits only this node and passes the callback's result back to the
            // caller.
            return callback(this, param);
        }

        internal abstract void WriteDirectoryEntry(Stream output, ContainerWriteOptions options);

        internal abstract void CopyRecursivelyTo(Transaction transaction);

        /// <summary>
        /// WriteData calls this hook with the number of source bytes processed for a new stream;
        /// the base version does nothing.
        /// </summary>
        protected virtual void SetUncompressedStreamSize([NotNull] string streamName, long length)
        {
        }

        protected void WriteDirectoryEntryHeader([NotNull] Stream outputStream,
            ChunkType type, int extraSize, ContainerWriteOptions options)
        {
            // A null name is written as zero-length.
            var nameUtf8 = Encoding.UTF8.GetBytes(_name ?? string.Empty);
            NodeHeader nh =
                new NodeHeader
                {
                    Attributes = _attributes,

                    CreationTimeUtc = _creationTimeUtc,
                    LastAccessTimeUtc = _lastAccessTimeUtc,
                    ModificationTimeUtc = _modificationTimeUtc,

                    NodeId = _nodeId,

                    StreamCount = (ushort)(_streams != null ? _streams.Count : 0),

                    NameLength = (ushort)nameUtf8.Length,
                    ExtraDataLength = (_extra != null && ((options & ContainerWriteOptions.NoExtra) == 0)) ? _extra.Length : 0
                };

            // Scratch buffer passed to the NodeHeader and StreamRef writers.
            var temp = new byte[256];

            // calculate size of directory entry
            var directorySize = EstimatedDirectoryEntrySize(options) + extraSize;

            // write nodeheader
            using (var ch = new ChunkWriter(outputStream, EncryptionAlgorithmId.None, null, _container.EnvironmentProvider))
            {
                // The chunk length is declared up front as EstimatedDirectoryEntrySize plus the
                // caller's extraSize, so the bytes written below must match that sum. The chunk
                // itself is written unencrypted as plain text.
                ch.WriteChunkHeader(type, directorySize, true, AlgorithmId.PlainText);
                nh.Write(ch, temp);

                // Write filename for node
                if (nh.NameLength > 0)
                {
                    ch.Write(nameUtf8, 0, nh.NameLength);
                }

                // write extra data
                if (nh.ExtraDataLength > 0)
                {
                    ch.Write(_extra, 0, nh.ExtraDataLength);
                }

                // write streams directory
                if (_streams != null)
                {
                    foreach (var p in _streams)
                    {
                        var s = p.Value;
                        StreamRef sr = default(StreamRef);

                        // add stream
                        sr.NameLength = 0;

                        // An empty key is written with NameLength 0 and no name bytes. The stream
                        // name length field is one byte.
                        if (!string.IsNullOrEmpty(p.Key))
                        {
                            nameUtf8 = Encoding.UTF8.GetBytes(p.Key);
                            sr.NameLength = (byte)nameUtf8.Length;
                        }

                        sr.StreamLength = s.StreamLength;
                        sr.StreamOffset = s.StreamOffset;
                        sr.Algorithm = s.Algorithm;

                        // disable hashing when no hash is available
                        if (sr.Algorithm.IsHashingEnabled)
                        {
                            // A stream whose hash was never set is recorded with hashing off, so
                            // no hash bytes are written for it; EstimatedDirectoryEntrySize
                            // likewise skips the hash size here.
                            if (s.Hash == null || s.Hash.Length == 0)
                            {
                                sr.Algorithm.HashingId = HashAlgorithmId.None;
                            }
                        }

                        sr.Write(ch, temp);
                        // With NoExtra the value is written as zero, so the 4-byte field stays and
                        // the record layout is unchanged.
                        Util.Write(ch, (options & ContainerWriteOptions.NoExtra) == 0 ? s.Extra : 0);

                        // write name
                        if (sr.NameLength > 0)
                        {
                            ch.Write(nameUtf8, 0, sr.NameLength);
                        }

                        // write hash
                        var hashSize = sr.Algorithm.HashSize;
                        if (hashSize != 0)
                        {
                            // A hash that is missing or of the wrong length is reported as
                            // container corruption instead of being written.
                            if (s.Hash == null || hashSize != s.Hash.Length)
                            {
                                throw new ContainerCorruptedException(
                                    "Hash of " + Name + ":" + s.Name + " was not calculated");
                            }

                            var hash = s.Hash;
                            ch.Write(hash, 0, hash.Length);
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Gets the stream for the given filename.
        /// </summary>
        /// <param name="containerStream">Stream in which container is opened.</param>
        /// <param name="leaveOpen">True to leave <paramref name="containerStream"/> open after the object is disposed.</param>
        /// <param name="streamName">File name for the stream.</param>
        /// <returns>Stream of the file or null if the stream holds no data.</returns>
        /// <exception cref="FileNotFoundException">Stream does not exist.</exception>
        internal Stream OpenStream(Stream containerStream, bool leaveOpen, [NotNull] string streamName)
        {
            string n = NormalizedName.Normalize(streamName, _container.IgnoreCase);
            StreamDetails s;
            if (_streams.TryGetValue(n, out s))
            {
                // A new stream has not been written to the container yet, so its data is opened
                // from the InfoProvider using SourceHint.
                if (s.IsNew)
                {
                    return _container.InfoProvider.Open(this, s.CreateStreamInfo(this), s.SourceHint);
                }
                // Offset -1 means no bytes are stored for this stream.
                if (s.StreamOffset < 0)
                    return null;

                // open stream
                containerStream.Seek(s.StreamOffset, SeekOrigin.Begin);

                // get encryption key for the stream
                Secret key = null;
                try
                {
                    var si = s.CreateStreamInfo(this);
                    if (s.Algorithm.IsEncryptionEnabled)
                    {
                        // A key is fetched only for encrypted streams; plain streams pass a null
                        // key to the reader.
                        key = _container.GetKey(KeyOperation.Decrypt, s.Algorithm.EncryptionId, null, si);
                    }

                    long? ulen = null;
                    var f = this as IFileNode;
                    // Files pass their uncompressed length to the reader; other nodes pass null.
                    if (f != null)
                        ulen = f.LengthUncompressed;

                    var chunk =
                        new ContainerReaderStream(
                            _container,
                            new StreamPartReader(
                                containerStream,
                                s.StreamLength,
                                leaveOpen),
                            false,
                            key,
                            si,
                            ulen);
                    // The key now belongs to the reader stream, and clearing the local keeps the
                    // finally block from disposing it. If building the reader throws, the finally
                    // block disposes the key.
                    key = null;
                    return chunk;
                }
                finally
                {
                    if (key != null)
                        key.Dispose();
                }
            }

            // Unknown names throw here, while FindStream returns null for them.
            throw new FileNotFoundException();
        }

        /// <summary>
        /// Writes every stream's bytes to output and updates StreamOffset, StreamLength and Hash in
        /// place, so the directory entry written later points at the new positions. Old streams are
        /// copied verbatim from containerStream. New streams are read from the InfoProvider and run
        /// through the container's processing with their algorithm.
        /// </summary>
        internal virtual void WriteData(Stream containerStream, Stream output, ICancelTrigger cancelTrigger, ContainerWriteOptions writeOptions)
        {
            var streams = (IEnumerable<StreamDetails>)_streams.Values;
            if ((writeOptions & ContainerWriteOptions.ConsistentOrder) != 0)
            {
                var sarr = new StreamDetails[_streams.Count];
                _streams.Values.CopyTo(sarr, 0);

                // An ordinal sort by name, with null treated as empty, gives the same order on
                // every run regardless of dictionary order.
                Array.Sort(sarr, (a, b) => string.CompareOrdinal(a.Name ?? string.Empty, b.Name ?? string.Empty));
                streams = sarr;
            }
            foreach (var s in streams)
            {
                // Without a source container, old streams have nothing to copy from and keep their
                // current values.
                if (!s.IsNew && containerStream == null)
                    continue;

                var si = s.CreateStreamInfo(this);
                
                var outStream = output;
                bool noData = false;
                // With NoData, bytes go to Stream.Null and the stream is recorded as holding no
                // data. New streams still go through processing, so hashes and uncompressed sizes
                // are still produced.
                if ((writeOptions & ContainerWriteOptions.NoData) == ContainerWriteOptions.NoData)
                {
                    noData = true;
                    outStream = Stream.Null;
                    s.StreamOffset = -1;
                    s.StreamLength = -1;
                }
                if (!s.IsNew)
                {
                    if (!noData && s.StreamOffset >= 0)
                    {
                        // unmodified stream. Just copy it.
                        containerStream.Seek(s.StreamOffset, SeekOrigin.Begin);
                        // The new offset is taken before copying. StreamLength is unchanged
                        // because the bytes are copied as they are.
                        s.StreamOffset = output.Position;
                        Util.CopyStream(new StreamPartReader(containerStream, s.StreamLength, true), outStream, long.MaxValue, cancelTrigger);
                    }
                }
                else
                {
                    AlgorithmId sp = s.Algorithm;
                    // sp is the algorithm used for this pass; with NoData, compression and
                    // encryption are turned off in it.
                    if (noData)
                    {
                        sp.CompressionId = CompressionAlgorithmId.None;
                        sp.EncryptionId = EncryptionAlgorithmId.None;
                    }
                    else
                    {
                        s.StreamOffset = output.Position;
                    }

                    // Repeats only after the rewind below has turned compression off, and that
                    // rewind requires compression to be on.
                    while (true)
                    {
                        using (var outputChunk = _container.InfoProvider.Open(this, si, s.SourceHint))
                        {
                            // The source supplied nothing, so the stream is recorded as holding no
                            // data.
                            if (outputChunk == null)
                            {
                                // no source data, the stream stays empty.
                                s.StreamOffset = -1;
                                s.StreamLength = -1;
                                break;
                            }
                            var wp = _container.WriteProcessedStream(outputChunk, null, outStream, sp, null, si);
                            if (!noData)
                            {
                                long written = output.Position - s.StreamOffset;

                                // Counter is the count of source bytes processed, the value later
                                // passed to SetUncompressedStreamSize. If the stored form exceeds
                                // it by more than 200 bytes, the output is cut back to
                                // StreamOffset, compression is turned off, and the source is
                                // reopened and written again. For example, 1000 source bytes
                                // stored as 1250 gives 1200 < 1250, so the stream is rewritten;
                                // stored as 1150, it is kept.
                                if (wp.Counter + 200 < written && sp.IsCompressionEnabled)
                                {
                                    output.Position = s.StreamOffset;
                                    output.SetLength(output.Position);
                                    s.Algorithm.CompressionId = sp.CompressionId = CompressionAlgorithmId.None;

                                    // stream provider might destroy this object so we have to recreate it
                                    si = s.CreateStreamInfo(this);
                                    if (Container.ProgressUpdate != null)
                                    {
                                        // Negative byte counts with state Rewind tell a listener
                                        // to subtract the discarded pass. The ShouldCancel result
                                        // is not used here.
                                        var pi = new ProgressInfo()
                                             {
                                                 BytesRead = -wp.Counter,
                                                 BytesWritten = -written,
                                                 Container = Container,
                                                 Operation = ContainerOperation.Write,
                                                 State = ContainerOperationState.Rewind,
                                                 StreamInfo = si,
                                             };
                                        Container.ProgressUpdate.ShouldCancel(pi);
                                    }
                                    continue;
                                }
                                // The length is measured from output positions, so it covers every
                                // byte that processing wrote.
                                s.StreamLength = written;
                            }

                            // The hash is cleared first, so a pass that yields no hash leaves no
                            // earlier hash behind.
                            s.Hash = null;
                            if (wp.Hash != null)
                            {
                                s.Hash = (byte[])wp.Hash.Clone();
                            }
                            SetUncompressedStreamSize(s.Name, wp.Counter);
                            break;
                        }
                    }
                }
                // Rebuilt so the InfoProvider sees the final offset, length and hash.
                si = s.CreateStreamInfo(this);

                // Allow stream information to be written back (if stream is new)
                if (s.IsNew)
                {
                    // Only new streams are reported back; their IsNew flag is cleared later by
                    // MarkStreamsAsOld when the transaction merges.
                    _container.InfoProvider.UpdateDirectoryEntry(this, si, s.SourceHint);
                }
            }
        }

        /// <summary>
        /// Gives the byte size declared in the header chunk: a 40-byte base, the UTF-8 name, the
        /// extra bytes unless NoExtra is set, and for each stream 16 bytes of offset and length, 4
        /// of extra, its UTF-8 key and its hash when present. Example: name "a.txt" (5 bytes), no
        /// extra, and one stream "DATA" with a 32-byte hash give 40 + 5 + 16 + 4 + 4 + 32 = 101.
        /// </summary>
        private int EstimatedDirectoryEntrySize(ContainerWriteOptions options)
        {
            // let's start from base info
            int cl = 16 * 2 + 8;

            // add name
            if (!string.IsNullOrEmpty(_name))
                cl += Encoding.UTF8.GetByteCount(_name);
            // add extra data
            if (_extra != null && ((options & ContainerWriteOptions.NoExtra) == 0))
                cl += _extra.Length;

            // add streams
            if (_streams != null)
            {
                foreach (var e in _streams)
                {
                    cl += 16; // stream offset, length
                    cl += 4; // extra
                    
                    if (!string.IsNullOrEmpty(e.Key))
                        cl += Encoding.UTF8.GetByteCount(e.Key);

                    int hs = e.Value.Algorithm.HashSize;
                    // The hash is counted only when present, matching the header writer, which
                    // turns hashing off for streams without one.
                    if (hs != 0 && e.Value.Hash != null && e.Value.Hash.Length > 0)
                        cl += hs;
                }
            }

            return cl;
        }

        protected void throwNotWritable()
        {
            // Guard run by every mutator before any state changes; it throws
            // InvalidOperationException on a read-only node.
            if (!IsWritable)
                throw new InvalidOperationException("Object is not writable");
        }

        internal void ResetWritable()
        {
            // Clears the editable flag so later mutations throw; ToWritable then makes or finds a
            // separate copy.
            this._isEditable = false;
        }

        internal void MarkStreamsAsOld()
        {
            // Called on merge, so that these streams are then read from their stored offsets
            // rather than from their source hints.
            foreach (var p in _streams)
            {
                p.Value.IsNew = false;
            }
        }

        public void SetStreamExtra(string streamName, uint value)
        {
            throwNotWritable();

            StreamDetails s;
            string n = NormalizedName.Normalize(streamName, _container.IgnoreCase);
            // Unlike DeleteStream, an unknown name throws FileNotFoundException.
            if (!_streams.TryGetValue(n, out s))
                throw new FileNotFoundException("Unknown stream");
            s.Extra = value;
        }

        public void SetStreamHash(string streamName, byte[] value)
        {
            throwNotWritable();

            StreamDetails s;
            string n = NormalizedName.Normalize(streamName, _container.IgnoreCase);
            if (!_streams.TryGetValue(n, out s))
                throw new FileNotFoundException("Unknown stream");

            // A clone is stored, so the caller's array can change without effect. Null clears the
            // hash, and the header writer then turns hashing off for the stream.
            s.Hash = null;
            if (value != null)
                s.Hash = (byte[])value.Clone();
        }

        internal void SetStreamNewName(string streamName, string value)
        {
            throwNotWritable();

            StreamDetails s;
            string n = NormalizedName.Normalize(streamName, _container.IgnoreCase);
            if (!_streams.TryGetValue(n, out s))
                throw new FileNotFoundException("Unknown stream");

            string j = NormalizedName.Normalize(value, _container.IgnoreCase);

            // The target is checked before anything is removed, so a clash leaves the map
            // unchanged. A new name with the same key also counts as a clash: with IgnoreCase,
            // renaming "data" to "Data" throws.
            if (_streams.ContainsKey(j))
                throw new InvalidOperationException("Stream already exists");

            _streams.Remove(n);
            s.Name = value;
            // The details move to the new key with their offset, length and hash, so the stored
            // data follows the rename.
            _streams[j] = s;
        }

    }
}
