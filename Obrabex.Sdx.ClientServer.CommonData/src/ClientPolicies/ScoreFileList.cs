/*
 * Presents a message's subject and body, an optional calendar body and the files of an attachment
 * container as one read-only sequence of file nodes. When ExpandArchives is set, each .zip
 * attachment is replaced by one node per entry. The body and calendar text become in-memory nodes
 * with ids 0 and 1, and zip entries get ids from a counter that starts high in the uint range.
 * Each expanded archive is opened once and cached by the archive's NodeId together with its
 * ZipArchive, which stays open so entry nodes can be read later. Dispose closes the cached
 * archives, so nodes from GetNodes must be opened before the list is disposed.
 */
using Obrabex.Common.Crypto.Streams;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Container.Extensions;
using Obrabex.Sdx.Container.Streams;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.ExceptionServices;
using System.Text;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    public class ScoreFileList : IScoreFileList, IDisposable
    {
        private readonly string _body, _icsBody, _subject;
        private readonly IContainer _attachments;
        private readonly bool _expandArchives;
        private bool _disposed;
        /// <summary>
        /// Cache of expanded archives keyed by the archive file's NodeId. GetNodes fills it lazily
        /// and Dispose empties it, so a second enumeration reuses the same nodes and ids.
        /// </summary>
        private readonly Dictionary<uint, ZipNodes> _zipArchives = new Dictionary<uint, ZipNodes>();
        /// <summary>
        /// Created on the first enumeration that needs it and reused afterwards, like the calendar
        /// node below.
        /// </summary>
        private TextNode _bodyNode;
        private BinaryNode _icsNode;
        /// <summary>
        /// Next id for a zip entry node. It begins at uint.MaxValue − 999999 = 4,293,967,296 and
        /// only increases. Because expanded archives are cached, enumerating again consumes no new
        /// ids.
        /// </summary>
        private uint _nextZipNodeId = uint.MaxValue - 999999;
        
        /// <summary>
        /// Upper bound on the nodes collected from one archive; entries past it are dropped without
        /// any marker node.
        /// </summary>
        public const int MAX_ZIP_ENTRIES = 50000;
        
        public ScoreFileList(string subject, string body, IContainer attachments, ScoreFileListOptions options)
            : this(subject, body, null, attachments, options)
        {
        }

        public ScoreFileList(string subject, string body, string icsBody, IContainer attachments, ScoreFileListOptions options)
        {
            _subject = subject;
            _body = body;
            _icsBody = icsBody;
            _attachments = attachments;
            // Only the ExpandArchives flag is read from options.
            _expandArchives = options.HasFlag(ScoreFileListOptions.ExpandArchives);
        }

        public static string EmailBodyFakeName { get { return "@!MessageBody!@.txt"; } }
        public static string EmailCalendarBodyFakeName { get { return "@!MessageBody!@.ics"; } }
        public static string RecipientsFakeName { get { return "@!Addresses!@.txt"; } }
        /// <summary>
        /// Shared empty text node with id uint.MaxValue, an empty name and zero length.
        /// </summary>
        internal static readonly IFileNode GetLogNode = new InternalGetLogNode();

        /// <summary>
        /// Because this is an iterator, nothing here runs until the caller starts enumerating,
        /// including the disposed check. The body node comes first when requested, then the
        /// calendar node, then attachments in the container's recursive order.
        /// </summary>
        public IEnumerable<IFileNode> GetNodes(bool includingBody)
        {
            if (_disposed)
                throw new ObjectDisposedException(GetType().FullName);
            if (includingBody)
            {
                // A body node exists when either the subject or the body is non-empty, so a
                // message with only a subject still gets one.
                if (!string.IsNullOrEmpty(_body) || !string.IsNullOrEmpty(_subject))
                {
                    if (_bodyNode == null)
                        _bodyNode = new TextNode(0, EmailBodyFakeName, _subject, _body);
                    yield return _bodyNode;
                }
            }
            // The calendar node is yielded even when includingBody is false. An empty but non-null
            // calendar body gives a zero-length node, although HasCalendarBody reports false for
            // it.
            if (_icsNode == null && _icsBody != null)
                _icsNode = new BinaryNode(1, EmailCalendarBodyFakeName, _icsBody);
            if (_icsNode != null) yield return _icsNode;
            if (_attachments != null)
                using (var e = _attachments.Root.EntriesRecursive.GetEnumerator())
                    while (e.MoveNext())
                    {
                        var file = e.Current.ToFile();
                        // Entries for which ToFile returns null are skipped.
                        if (file == null) continue;
                        // The extension is matched case-insensitively, so REPORT.ZIP is expanded
                        // too. The archive file itself is then replaced by its entries and is not
                        // yielded.
                        if (_expandArchives && file.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            ZipNodes list;
                            if (!_zipArchives.TryGetValue(file.NodeId, out list))
                            {
                                var files = new List<VirtualNode>();
                                ZipArchive zip = null;
                                try
                                {
                                    // Opens the archive's unnamed stream. When there is none, the
                                    // archive expands to an empty list with no failure node.
                                    var zipStream = file.FindStream(null)?.Open(null, true);
                                    if (zipStream != null)
                                    {
                                        try
                                        {
                                            // leaveOpen false hands the stream to the archive, so
                                            // disposing the cached archive also closes the stream.
                                            zip = new ZipArchive(zipStream, ZipArchiveMode.Read, false);
                                            foreach (ZipArchiveEntry entry in zip.Entries)
                                            {
                                                if(files.Count >= MAX_ZIP_ENTRIES)
                                                    break;
                                                // Skips entries whose compressed length is zero or
                                                // whose name ends in a slash. The node name is the
                                                // archive name, a slash and the entry's Name, which
                                                // drops any folder path inside the archive: entry
                                                // docs/a.txt in pack.zip becomes pack.zip/a.txt.
                                                if (entry.CompressedLength > 0 && !entry.Name.EndsWith("/", StringComparison.Ordinal))
                                                    files.Add(new ZipNode(_nextZipNodeId++, file.Name + '/', entry));
                                            }
                                        }
                                        catch
                                        {
                                            // If no entries have been collected yet, the archive
                                            // and stream are released here. If some were
                                            // collected, the archive stays open so those nodes
                                            // remain readable. Either way the error passes to the
                                            // outer handler.
                                            if (files.Count == 0)
                                            {
                                                if (zip != null) zip.Dispose();
                                                zip = null;
                                                zipStream.Dispose();
                                            }
                                            throw;
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // The failure becomes a node with the archive's own NodeId,
                                    // name and length, appended after any entries already
                                    // collected. Capture keeps the original stack trace for when
                                    // the node is opened.
                                    files.Add(new FailNode(file.NodeId, file.Name, file.LengthUncompressed,
                                        ExceptionDispatchInfo.Capture(ex)));
                                }
                                // The list is stored even after a failure, so a broken archive is
                                // tried only once per list. Archive may be null here.
                                _zipArchives[file.NodeId] = list = new ZipNodes { Archive = zip, Nodes = files };
                            }
                            // Nodes come from the cache rather than the archive, so repeated
                            // enumerations yield the same instances.
                            using (var enumerator = list.Nodes.GetEnumerator())
                                while (enumerator.MoveNext())
                                {
                                    yield return enumerator.Current;
                                }
                        }
                        else yield return file;
                    }
        }

        public bool HasCalendarBody
        {
            get { return !string.IsNullOrEmpty(_icsBody); }
        }

        /// <summary>
        /// Base for the single stream of each synthetic node. The stream is unnamed, so
        /// FindStream(null) finds it; it reports plain text with data always available, and
        /// renaming it is refused.
        /// </summary>
        private abstract class VirtualStreamBase : IStreamInfo
        {
            private readonly VirtualNode _node;

            protected VirtualStreamBase(VirtualNode node)
            {
                _node = node;
            }

            public INode Node { get { return _node; } }

            public string Name { get { return null; } set { throw new NotSupportedException(); } }
            public AlgorithmId AlgorithmId { get { return AlgorithmId.PlainText; } }
            public abstract byte[] Hash { get; set; }
            public abstract uint Extra { get; set; }
            public abstract long? LengthInStorage { get; }
            public bool IsDataAvailable { get { return true; } }
            public object SourceHint { get { return null; } }
            public abstract Stream Open(Stream containerStream, bool leaveOpen);
        }

        /// <summary>
        /// One zip entry as a read-only file node. It takes its time from the entry's last write
        /// time and its uncompressed length from the entry.
        /// </summary>
        private sealed class ZipNode : VirtualNode
        {
            private readonly long _len;

            public ZipNode(uint nodeId, string prefix, ZipArchiveEntry zipArchiveEntry) : base(nodeId, prefix + zipArchiveEntry.Name)
            {
                Time = zipArchiveEntry.LastWriteTime.UtcDateTime;
                Stream = new ZipStream(this, zipArchiveEntry);
                _len = zipArchiveEntry.Length;
            }

            public override long? LengthUncompressed { get { return _len; } set { throw new NotSupportedException(); } }

            private sealed class ZipStream : VirtualStreamBase
            {
                private readonly ZipArchiveEntry _contents;
                /// <summary>
                /// 50 &lt;&lt; 20 = 52,428,800 bytes (50 MiB).
                /// </summary>
                private const int MAX_MEMORY = 50 << 20;
                public ZipStream(ZipNode node, ZipArchiveEntry contents) : base(node)
                {
                    _contents = contents;
                }

                public override long? LengthInStorage { get { return _contents.CompressedLength; } }
                public override byte[] Hash { get; set; }
                public override uint Extra { get; set; }

                /// <summary>
                /// containerStream and leaveOpen are ignored; each call opens the entry afresh from
                /// the cached archive. A seekable stream, or an entry larger than 50 MiB, is
                /// returned directly. Otherwise the entry is copied through
                /// MemoryBlockStream.CopyToMemory, the entry stream is closed, and the copy is
                /// returned.
                /// </summary>
                public override Stream Open(Stream containerStream, bool leaveOpen)
                {
                    var open = _contents.Open();
                    if (open.CanSeek || _contents.Length > MAX_MEMORY) return open;
                    using (open)
                        return MemoryBlockStream.CopyToMemory(open, 1L << 30);
                }
            }
        }

        /// <summary>
        /// Stands in for an archive that couldn't be expanded, keeping that archive's id, name and
        /// length.
        /// </summary>
        private sealed class FailNode : VirtualNode
        {
            private long? _length;
            public FailNode(uint nodeId, string name, long? length, ExceptionDispatchInfo exception) : base(nodeId, name)
            {
                _length = length;
                Stream = new FailStream(this, length, exception);
            }

            public override long? LengthUncompressed { get { return _length; } set { _length = value; } }

            private sealed class FailStream : VirtualStreamBase
            {
                private readonly long? _length;
                private readonly ExceptionDispatchInfo _exception;
                public FailStream(VirtualNode node, long? length, ExceptionDispatchInfo exception) : base(node)
                {
                    _length = length;
                    _exception = exception;
                }

                public override long? LengthInStorage { get { return _length; } }
                public override byte[] Hash { get; set; }
                public override uint Extra { get; set; }

                /// <summary>
                /// Rethrows the captured error with its original stack trace; without one, it
                /// reports the format as unsupported.
                /// </summary>
                public override Stream Open(Stream containerStream, bool leaveOpen)
                {
                    if (_exception != null) _exception.Throw();
                    throw new NotSupportedException("Invalid or not supported file format");
                }
            }
        }

        /// <summary>
        /// Node whose content is the message text built from the subject and body.
        /// </summary>
        private class TextNode : VirtualNode
        {
            public TextNode(uint nodeId, string name, string subject, string body) : base(nodeId, name)
            {
                Stream = new TextStream(this, subject, body);
            }

            public override long? LengthUncompressed { get { return Stream.LengthInStorage; } set { throw new NotSupportedException(); } }

            private sealed class TextStream : VirtualStreamBase
            {
                private readonly string _subject, _body;
                public TextStream(VirtualNode node, string subject, string body) : base(node)
                {
                    _subject = subject;
                    _body = body;
                }

                /// <summary>
                /// Must match the bytes cstream produces: the trimmed subject and two newlines when
                /// the subject isn't blank, then the body, in UTF-8. With a Windows newline,
                /// subject " Hi " and body "Yo" give "Hi\r\n\r\nYo", which is 2 + 4 + 2 = 8 bytes.
                /// </summary>
                public override long? LengthInStorage { get { return Encoding.UTF8.GetByteCount((string.IsNullOrWhiteSpace(_subject) ? string.Empty : _subject.Trim() + Environment.NewLine + Environment.NewLine) + (_body ?? string.Empty)); } }
                public override byte[] Hash { get; set; }
                public override uint Extra { get; set; }
                /// <summary>
                /// Each call returns a new, independent stream.
                /// </summary>
                public override Stream Open(Stream containerStream, bool leaveOpen)
                {
                    return new StreamWithText(_subject, _body);
                }
            }

            /// <summary>
            /// Serves the text as bytes and also exposes it through ITextExtractionResult. There,
            /// Text is the body alone and the metadata holds the raw subject.
            /// </summary>
            private sealed class StreamWithText : StreamWrapper, ITextExtractionResult
            {
                private readonly string _body;
                private readonly KeyValuePair<string, string>[] _meta;

                public StreamWithText(string subject, string body) : base(cstream(subject, body), false)
                {
                    _body = body;
                    // Any non-null subject becomes metadata, even a blank one, while cstream adds
                    // it to the text only when it isn't blank.
                    if (subject != null)
                    {
                        _meta = new[] { new KeyValuePair<string, string>("Subject", subject) };
                    }
                    else
                    {
                        _meta = new KeyValuePair<string, string>[0];
                    }
                }

                private static Stream cstream(string subject, string body)
                {
                    if (!string.IsNullOrWhiteSpace(subject))
                    {
                        body = subject.Trim() + Environment.NewLine + Environment.NewLine + body;
                    }
                    // A null body with a blank subject yields an empty stream.
                    return new MemoryStream(Encoding.UTF8.GetBytes(body ?? string.Empty), false);
                }

                string ITextExtractionResult.Text { get { return _body; } }
                KeyValuePair<string, string>[] ITextExtractionResult.Metadata { get { return _meta; } }
            }
        }

        /// <summary>
        /// Node holding the calendar text as UTF-8 bytes, encoded once. Each Open returns a new
        /// read-only stream over the same array.
        /// </summary>
        private sealed class BinaryNode : VirtualNode
        {
            public BinaryNode(uint nodeId, string name, string body) : base(nodeId, name)
            {
                Stream = new BinaryStream(this, Encoding.UTF8.GetBytes(body ?? string.Empty));
            }

            public override long? LengthUncompressed { get { return Stream.LengthInStorage; } set { throw new NotSupportedException(); } }

            private sealed class BinaryStream : VirtualStreamBase
            {
                private readonly byte[] _data;
                public BinaryStream(VirtualNode node, byte[] data) : base(node)
                {
                    _data = data;
                }

                public override long? LengthInStorage { get { return _data.Length; } }
                public override byte[] Hash { get; set; }
                public override uint Extra { get; set; }
                public override Stream Open(Stream containerStream, bool leaveOpen)
                {
                    return new MemoryStream(_data, false);
                }
            }
        }

        /// <summary>
        /// Empty TextNode with id uint.MaxValue; with an empty subject and body, its length is 0.
        /// </summary>
        private sealed class InternalGetLogNode : TextNode
        {
            public InternalGetLogNode()
                : base(uint.MaxValue, "", "", "")
            {
            }
        }

        /// <summary>
        /// Read-only IFileNode over at most one unnamed stream. Its mutators throw, it has no
        /// parent or container, and all three timestamps return Time.
        /// </summary>
        private abstract class VirtualNode : IFileNode
        {
            protected IStreamInfo Stream;
            private readonly string _name;
            private readonly uint _nodeId;

            /// <summary>
            /// Set to the moment of construction unless a subclass overwrites it.
            /// </summary>
            protected DateTime Time = DateTime.UtcNow;
            public abstract long? LengthUncompressed { get; set; }

            public VirtualNode(uint nodeId, string name)
            {
                _nodeId = nodeId;
                _name = name;
            }

            public uint NodeId { get { return _nodeId; } }
            public string Name { get { return _name; } set { throw new NotImplementedException(); } }
            public bool IsWritable { get { return false; } }
            public INode ToWritable() { return null; }
            public IContainer Container { get { return null; } }
            public IDirectoryNode Parent { get { return null; } }
            public FileAttributes Attributes { get { return FileAttributes.Normal; } set { throw new NotImplementedException(); } }
            public DateTime CreationTimeUtc { get { return Time; } set { throw new NotImplementedException(); } }
            public DateTime ModificationTimeUtc { get { return Time; } set { throw new NotImplementedException(); } }
            public DateTime LastAccessTimeUtc { get { return Time; } set { throw new NotImplementedException(); } }
            public byte[] Extra { get { return null; } set { throw new NotImplementedException(); } }

            public IEnumerable<IStreamInfo> Streams
            {
                get { return Stream != null ? new[] { Stream } : new IStreamInfo[] { }; }
            }

            /// <summary>
            /// Only the unnamed stream exists, so a null or empty name returns it and any other
            /// name returns null.
            /// </summary>
            public IStreamInfo FindStream(string streamName)
            {
                if (string.IsNullOrEmpty(streamName))
                    return Stream;
                return null;
            }

            public IStreamInfo AddStream(string streamName, object sourceHint, AlgorithmId algorithm, uint extra)
            {
                throw new NotImplementedException();
            }

            public void DeleteAllStreams()
            {
                throw new NotImplementedException();
            }

            public void DeleteStream(string streamName)
            {
                throw new NotImplementedException();
            }

            public void RemoveStreamsData()
            {
                throw new NotImplementedException();
            }

            public IFileNode ToFile() { return this; }
            public IDirectoryNode ToDirectory() { return null; }
            /// <summary>
            /// This is a leaf node, so the walk calls the callback once, with this node.
            /// </summary>
            public bool EveryNode(NodeCallback callback, object param)
            {
                return callback(this, param);
            }
        }

        /// <summary>
        /// Keeps the archive alive alongside its nodes, since ZipNode streams are opened from it.
        /// </summary>
        private struct ZipNodes
        {
            public ZipArchive Archive;
            public List<VirtualNode> Nodes;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes each cached archive, which also closes its stream. Errors during cleanup are
        /// swallowed and the list is marked disposed regardless, so a second call does nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                try
                {
                    foreach (var zip in _zipArchives)
                        if (zip.Value.Archive != null)
                            zip.Value.Archive.Dispose();
                    _zipArchives.Clear();
                }
                catch { }
                _disposed = true;
            }
        }
    }
}
