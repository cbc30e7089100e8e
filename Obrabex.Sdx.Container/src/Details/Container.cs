/*
 * Keeps a tree of file and directory nodes in memory and reads it from, or writes it to, a chunked
 * stream. That stream holds a plain-text header chunk, which may carry extensions, followed by one
 * encrypted-data chunk. The encrypted-data chunk holds transaction info, encrypted extensions,
 * file data and the root directory. Committed nodes live in a map, and pending edits collect in a
 * lazily created Transaction that lookups check first. Write and UpdateExisting build the header
 * and then hand off to writeTransaction. Read parses the same layout and uses the stored header
 * hash to tie the header to the encrypted part. The processed-stream helpers chain progress
 * reporting, encryption, compression and hashing, using keys fetched through the key-retrieval
 * hook.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Generic;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Streams;
using System.Text;

namespace Obrabex.Sdx.Container.Details
{
    internal class Container : IContainer
    {
        #region Constructors & Init
        /// <summary>
        /// Sets the case and name flags and the default environment, then relies on Clear to reset
        /// every other field, so the constructor and Clear leave the same state.
        /// </summary>
        public Container()
        {
            _ignoreCase = true;
            _secureNodeNames = true;
            _environment = new DefaultEnvironment();
            Clear();
        }
        #endregion
        #region Encapsulated Fields
        /// <summary>
        /// Id of the directory node that Root looks up, that FindParent treats as having no parent,
        /// and that GetDirectoryHash starts its walk from.
        /// </summary>
        public const uint RootNodeId = 1;

        IKeyRetrieval _keyRetrieval;
        byte[] _customData;
        byte[] _transactionExtra;
        Transaction _currentTransaction;
        AlgorithmId _defaultContentsAlgorithm;
        AlgorithmId _directoryAlgorithm;
        IInfoProvider _infoProvider;
        IExtensionHandler _extensionHandler;
        /// <summary>
        /// Highest node id seen so far. A new transaction hands out ids starting just above it, and
        /// AddObject and the directory reader raise it.
        /// </summary>
        uint _maxNodeId;
        string _mediaLabel;
        /// <summary>
        /// Set by the header-related setters and by AddExtension; cleared only by Clear and by a
        /// write that merges its transaction.
        /// </summary>
        bool _modified;
        /// <summary>
        /// Filled only when Read meets an enveloped header; Clear resets it to null.
        /// </summary>
        byte[] _envelopeData;
        byte[] _packetData;
        SDXParameters _sdx;
        /// <summary>
        /// Committed nodes keyed by node id. Pending edits live in the current transaction instead
        /// and are not counted here.
        /// </summary>
        readonly Dictionary<uint, Node> _nodeMap = new Dictionary<uint, Node>(20000);
        bool _ignoreCase = true;
        bool _secureNodeNames = true;
        List<ExtensionInfo> _extensions;
        IEnvironmentProvider _environment;
        /// <summary>
        /// Child-id to parent-id cache that FindParent builds lazily. AddObject, UndoChanges and
        /// Clear set it back to null so it is rebuilt after the node set changes.
        /// </summary>
        Dictionary<uint, uint> _parentNodes;
        #endregion
        #region Properties
        /// <summary>
        /// Created on first access with ids starting at _maxNodeId + 1, so after Clear the first id
        /// it hands out is 101. Its mere existence makes IsModified true.
        /// </summary>
        public Transaction CurrentTransaction
        {
            get
            {
                if (_currentTransaction == null)
                {
                    _currentTransaction = new Transaction(this, _maxNodeId + 1);
                }
                return _currentTransaction;
            }
        }

        public bool IgnoreCase
        {
            get
            {
                return _ignoreCase;
            }
            set { _ignoreCase = value; }
        }

        public bool SecureNodeNames
        {
            get { return _secureNodeNames; }
            set { _secureNodeNames = value; }
        }

        public int NodeCount
        {
            get { return _nodeMap.Count; }
        }

        /// <summary>
        /// The getter returns the stored array itself, while the setter stores a copy of the
        /// caller's array. writeTransactionHeader appends these bytes to the transaction info.
        /// </summary>
        public byte[] TransactionExtra
        {
            get
            {
                return _transactionExtra;
            }
            set
            {
                _transactionExtra = (byte[])value.Clone();
            }
        }

        /// <summary>
        /// Changing either algorithm marks the container modified. HeaderProtectionAlgorithm is the
        /// same field that Read overwrites from the root-directory chunk.
        /// </summary>
        public AlgorithmId DefaultContentsAlgorithm
        {
            get { return _defaultContentsAlgorithm; }
            set { _modified = true; _defaultContentsAlgorithm = value; }
        }

        public AlgorithmId HeaderProtectionAlgorithm
        {
            get { return _directoryAlgorithm; }
            set { _modified = true; _directoryAlgorithm = value; }
        }

        /// <summary>
        /// Throws rather than returning null, so callers must assign a provider before reading this
        /// property.
        /// </summary>
        public IInfoProvider InfoProvider
        {
            get
            {
                if (_infoProvider == null)
                {
                    throw new InvalidOperationException("InfoProvider not set");
                }
                return _infoProvider;
            }
            set { _infoProvider = value; }
        }

        /// <summary>
        /// Assigning null falls back to a new DefaultEnvironment, which keeps _environment non-null
        /// for the chunk readers and writers.
        /// </summary>
        public IEnvironmentProvider EnvironmentProvider
        {
            get
            {
                return _environment;
            }
            set
            {
                _environment = value ?? new DefaultEnvironment();
            }
        }

        public IExtensionHandler ExtensionHandler
        {
            get { return _extensionHandler; }
            set { _extensionHandler = value; }
        }

        public IKeyRetrieval KeyRetrieval
        {
            get { return _keyRetrieval; }
            set { _keyRetrieval = value; }
        }

        public SDXParameters SDXParameters
        {
            get { return _sdx; }
            set { _sdx = value; _modified = true; }
        }

        public IProgressUpdate ProgressUpdate { get; set; }

        /// <summary>
        /// True while a pending transaction exists, even if nothing was changed through it, or
        /// after any setter marked the container modified.
        /// </summary>
        public bool IsModified
        {
            get { return _currentTransaction != null || _modified; }
        }

        public INode Find(uint nodeId)
        {
            return FindNode(nodeId);
        }

        /// <summary>
        /// Reading Root can create an empty root directory and register it in a new current
        /// transaction (see getRootNode), so even a read-only caller can make IsModified true.
        /// </summary>
        public IDirectoryNode Root
        {
            get
            {
                return getRootNode();
            }
        }

        public byte[] EnvelopeData
        {
            get
            {
                return _envelopeData;
            }
        }

        /// <summary>
        /// The getter returns a copy. The setter accepts at most 16 bytes and copies them over the
        /// start of the existing buffer, so a shorter value leaves the trailing bytes as they were.
        /// </summary>
        public byte[] CustomData
        {
            get { return (byte[])_customData.Clone(); }
            set
            {
                if (value == null || value.Length > 16)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                value.CopyTo(_customData, 0);
                _modified = true;
            }
        }

        /// <summary>
        /// Both directions copy the array, so callers cannot change the stored packet data
        /// afterwards; null clears it.
        /// </summary>
        public byte[] PacketData
        {
            get
            {
                if (_packetData != null)
                {
                    return (byte[])_packetData.Clone();
                }
                return null;
            }
            set
            {
                if (value == null)
                {
                    _packetData = null;
                }
                else
                {
                    _packetData = (byte[])value.Clone();
                }
                _modified = true;
            }
        }

        public string MediaLabel
        {
            get { return _mediaLabel; }
            set { _modified = true; _mediaLabel = value; }
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Looks up node 1 through FindNode, which checks the pending transaction first. If no root
        /// exists, it creates one and adds it to CurrentTransaction rather than to the committed
        /// map.
        /// </summary>
        DirectoryNode getRootNode()
        {
            DirectoryNode rn = FindNode(RootNodeId) as DirectoryNode;
            if (rn == null)
            {
                rn = new DirectoryNode(this, RootNodeId, null, true, null);
                CurrentTransaction.AddObject(rn);
            }
            return rn;
        }

        /// <summary>
        /// Appends the pending transaction to an existing container stream in place. It reads the
        /// stream's plain-text header, rebuilds it in memory, skips every existing chunk inside the
        /// encrypted-data chunk, and writes the new transaction after them. It then goes back to
        /// overwrite the header and the encrypted-data chunk header with the new total length.
        /// </summary>
        public void UpdateExisting(Stream output)
        {
            // MergeTransaction makes writeTransaction fold the written changes into the committed
            // map and drop the pending transaction. With no container stream passed, only the
            // pending transaction is written, not a full snapshot.
            var writeOptions = ContainerWriteOptions.MergeTransaction;
            Secret readKey = null;
            Secret writeKey = null;
            long? offset = null;
            var ms = new MemoryStream();
            var containerAlg = AlgorithmId.PlainText;
            byte[] ptHeaderHash = null;
            try
            {
                using (var progress = new ProgressStatus(this, ContainerOperation.Update))
                using (var outputStream = new ProgressStreamWrapper(output, true, progress))
                using (var container = new ChunkReader(outputStream, EncryptionAlgorithmId.None, null, _environment))
                {
                    // Offsets taken here are positions in the same stream that is later written
                    // to, which is why the reader, the writer and the position jumps below share
                    // one wrapper.
                    while (container.ReadNextChunkHeader())
                    {
                        DataChunkHeader cth = container.ChunkHeader;
                        switch (cth.Type)
                        {
                            case ChunkType.UnencryptedHeader:
                            case ChunkType.UnencryptedHeaderWithExtensions:
                                {
                                    // A second plain-text header means the stream is malformed;
                                    // offset doubles as a "header already seen" flag.
                                    if (offset.HasValue)
                                    {
                                        throw new ContainerCorruptedException();
                                    }
                                    containerAlg = cth.Algorithm;
                                    offset = container.ChunkOffset;
                                    if (cth.Type != ChunkType.EnvelopedUnencryptedHeader)
                                    {
                                        container.InitContentHasher();
                                    }
                                    // The parsed header is discarded. The rebuilt one comes from
                                    // the current property values, while the original trailing
                                    // extension bytes are kept unchanged.
                                    ContainerUnencryptedHeader.Read(container);
                                    byte[] extra = container.ReadAllBytes();
                                    // The header is serialized into a memory buffer first. Because
                                    // it reuses the original extra bytes, its body has the same
                                    // length as the chunk it will overwrite at the recorded
                                    // offset.
                                    using (var writer = new ChunkWriter(ms, cth.Algorithm.EncryptionId, null, _environment))
                                    {
                                        ptHeaderHash = writePlainTextHeader(cth.Type, cth.Algorithm, writer, extra);
                                    }
                                    break;
                                }

                            case ChunkType.EncryptedData:
                                {
                                    // An encrypted-data chunk before any header is treated as
                                    // corruption.
                                    if (!offset.HasValue)
                                    {
                                        throw new ContainerCorruptedException();
                                    }
                                    // Marks where this chunk's body begins, so that after
                                    // appending, length covers both the old inner chunks and the
                                    // newly written transaction.
                                    long startOfData = outputStream.Position;
                                    if (cth.Algorithm.IsEncryptionEnabled)
                                    {
                                        // Both keys come from the header-key path because no
                                        // stream info is passed. The finally block disposes them.
                                        readKey = GetKey(KeyOperation.Decrypt, cth.Algorithm.EncryptionId, null, null);
                                        writeKey = GetKey(KeyOperation.Encrypt, cth.Algorithm.EncryptionId, null, null);
                                    }
                                    using (var decrypt = new ChunkReader(container, cth.Algorithm.EncryptionId, readKey, _environment))
                                    {
                                        // The inner chunks are read only to move the stream past
                                        // them. Each step checks for cancellation, so a long skip
                                        // can be aborted.
                                        while (decrypt.ReadNextChunkHeader())
                                        {
                                            // Skip all data chunks
                                            progress.ThrowIfCancelled();
                                        }
                                        // Writes after the last existing inner chunk, passing the
                                        // rebuilt header's hash so the new transaction info binds
                                        // to the new header.
                                        writeTransaction(null, outputStream, cth.Algorithm.EncryptionId, writeKey, progress, containerAlg, ptHeaderHash, writeOptions);

                                    }
                                    long length = outputStream.Position - startOfData;
                                    // Overwrites the plain-text header at its original offset with
                                    // the buffered rebuild.
                                    outputStream.Position = offset.Value;
                                    outputStream.Write(ms.ToArray(), 0, (int)ms.Length);
                                    // Goes back to the start of the encrypted-data chunk and
                                    // rewrites its header with the measured length, replacing
                                    // whatever length was stored before.
                                    outputStream.Position = container.ChunkOffset.Value;
                                    using (var writer = new ChunkWriter(outputStream, EncryptionAlgorithmId.None, null, _environment))
                                    {
                                        writer.WriteChunkHeader(ChunkType.EncryptedData, length, true, cth.Algorithm);
                                        outputStream.Flush();
                                    }
                                    break;
                                }
                        }
                        // Only one encrypted-data chunk is processed; anything after it in the
                        // stream is left untouched.
                        if (cth.Type == ChunkType.EncryptedData)
                        {
                            break;
                        }
                    }
                }
            }
            catch (EndOfStreamException)
            {
                throw new ContainerCorruptedException();
            }
            finally
            {
                if (readKey != null)
                {
                    readKey.Dispose();
                }
                if (writeKey != null)
                {
                    writeKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes a complete container to outputStream: a plain-text header with its unencrypted
        /// extensions, then one encrypted-data chunk holding the transaction. containerStream
        /// supplies existing file contents when a full snapshot is written.
        /// </summary>
        public void Write(Stream containerStream, Stream outputStream, ContainerWriteOptions writeOptions)
        {
            Secret writeKey = null;
            try
            {
                var containerAlg = AlgorithmId.PlainText;
                // The plain-text header is never encrypted, but it is hashed with the directory's
                // hashing algorithm so its hash can be stored inside the encrypted transaction
                // info.
                containerAlg.HashingId = _directoryAlgorithm.HashingId;
                using (var progress = new ProgressStatus(this, ContainerOperation.Write))
                using (var progressStream = new ProgressStreamWrapper(outputStream, true, progress))
                using (var writer = new ChunkWriter(progressStream, EncryptionAlgorithmId.None, null, _environment))
                {
                    var chunkType = ChunkType.UnencryptedHeader;
                    byte[] extra = null;
                    bool nodata = ((writeOptions & ContainerWriteOptions.NoData) == ContainerWriteOptions.NoData);
                    using (var ms = new MemoryStream())
                    using (var ms_writer = new ChunkWriter(ms, EncryptionAlgorithmId.None, null, _environment))
                    {
                        // Unencrypted extensions go into the header. With NoData set, only those
                        // flagged SaveWithNoData are kept. Encrypted extensions are written later
                        // by writeTransaction.
                        foreach (ExtensionInfo e in _extensions)
                        {
                            if (!e.IsEncrypted &&
                                (!nodata || ((e.Flags & ExtensionFlags.SaveWithNoData) == ExtensionFlags.SaveWithNoData)))
                            {
                                // One must-understand extension is enough to switch the header
                                // chunk type, so older readers that do not know the extended type
                                // refuse the file.
                                if (e.MustUnderstand)
                                {
                                    chunkType = ChunkType.UnencryptedHeaderWithExtensions;
                                }
                                var alg = new AlgorithmId();
                                alg.CompressionId = e.Compression;
                                alg.HashingId = containerAlg.HashingId;
                                writeExtension(ms_writer, e, alg);
                            }
                        }

                        extra = ms.ToArray();
                    }
                    // The returned footer hash is carried into the transaction info, where Read
                    // compares it with the hash of the header it actually read.
                    byte[] ptHeaderHash = writePlainTextHeader(chunkType, containerAlg, writer, extra);
                    var h_alg = new AlgorithmId();
                    // Only the encryption bits masked by AlgorithmMask are kept for the outer
                    // chunk header. Its compression and hashing stay at their defaults.
                    h_alg.EncryptionId = _directoryAlgorithm.EncryptionId & EncryptionAlgorithmId.AlgorithmMask;
                    if (_directoryAlgorithm.IsEncryptionEnabled)
                    {
                        writeKey = GetKey(KeyOperation.Encrypt, h_alg.EncryptionId, null, null);
                    }
                    // Written with length -1, unlike writeExtension, which measures its body
                    // first. UpdateExisting later rewrites this header with a real length.
                    writer.WriteChunkHeader(ChunkType.EncryptedData, -1, true, h_alg);
                    writeTransaction(containerStream, writer, h_alg.EncryptionId, writeKey, progress, containerAlg, ptHeaderHash, writeOptions);
                    writer.WriteChunkFooter(null);
                }
            }
            finally
            {
                if (writeKey != null)
                {
                    writeKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Writes one extension as its own chunk of type 256 plus the extension type. For example,
        /// type 5 becomes chunk 261, and Read subtracts 256 to get 5 back.
        /// </summary>
        private void writeExtension(ChunkWriter cw, ExtensionInfo e, AlgorithmId alg)
        {
            // We have to pre-process to get the length
            using (var ms = new MemoryStream())
            {
                // The data is compressed (and, if alg enables it, encrypted) into a buffer first,
                // because the chunk header must state the processed length. The returned hash is
                // written in the footer.
                var idp = WriteProcessedStream(new MemoryStream(e.Data), null, ms, alg, null, null);
                cw.WriteChunkHeader((ChunkType)(ushort)(256 + e.ExtensionType), ms.Length, e.MustUnderstand, alg);
                ms.WriteTo(cw);
                cw.WriteChunkFooter(idp.Hash);
            }
        }

        /// <summary>
        /// Resets the container to empty. Node ids restart above 100, both algorithms go back to
        /// their defaults, custom data becomes 16 zero bytes, and the extension list and parent
        /// cache are dropped. The key, info, extension and environment hooks are kept.
        /// </summary>
        public void Clear()
        {
            _maxNodeId = 100;
            _currentTransaction = null;
            _nodeMap.Clear();
            _defaultContentsAlgorithm = AlgorithmId.Sha256_GZip_AES256;
            _directoryAlgorithm = AlgorithmId.Sha256_LZMA_AES256;
            _modified = false;
            _sdx = null;
            _customData = new byte[16];
            _packetData = null;
            _mediaLabel = null;
            _envelopeData = null;
            _extensions = new List<ExtensionInfo>();
            _parentNodes = null;
        }

        /// <summary>
        /// Drops only pending edits and the parent cache. Committed nodes stay, and _modified is
        /// not reset, so IsModified can remain true.
        /// </summary>
        public void UndoChanges()
        {
            _currentTransaction = null;
            _parentNodes = null;
        }

        /// <summary>
        /// Loads a container. It clears all state, reads the plain-text header and any header
        /// extensions, then reads the single encrypted-data chunk: transaction info, root
        /// directory, extensions and file data. Finally it checks that the header hash recorded in
        /// the transaction info matches the header actually read.
        /// </summary>
        public void Read(Stream input, ContainerReadOptions options)
        {
            Clear();
            TransactionHeader th_result = null;
            Secret readKey = null;
            byte[] ptHeaderHash = null;
            byte[] ptHeaderContainerHash = null;
            bool readDataChunkHeader = false;
            try
            {
                using (var progress = new ProgressStatus(this, ContainerOperation.Read))
                using (var progressStream = new ProgressStreamWrapper(input, true, progress))
                using (var container = new ChunkReader(progressStream, EncryptionAlgorithmId.None, null, _environment))
                {
                    while (container.ReadNextChunkHeader())
                    {
                        DataChunkHeader cth = container.ChunkHeader;
                        switch (cth.Type)
                        {
                            case ChunkType.UnencryptedHeader:
                            case ChunkType.UnencryptedHeaderWithExtensions:
                            case ChunkType.EnvelopedUnencryptedHeader:
                                {
                                    // Only one header chunk is accepted; a second one is
                                    // corruption.
                                    if (readDataChunkHeader)
                                    {
                                        throw new ContainerCorruptedException();
                                    }
                                    readDataChunkHeader = true;
                                    // Hashing of the header content starts before the header is
                                    // parsed, so the hash taken after the inner extension chunks
                                    // covers the header and its extensions. Enveloped headers are
                                    // not hashed.
                                    if (cth.Type != ChunkType.EnvelopedUnencryptedHeader)
                                    {
                                        container.InitContentHasher();
                                    }
                                    ContainerUnencryptedHeader pth = ContainerUnencryptedHeader.Read(container);
                                    var sdx = new SDXParameters { MediaId = pth.MediaId, OrganizationId = null, ServerName = pth.ServerName, IsPersonal = pth.IsPersonal };
                                    // An empty organization GUID is read back as null, mirroring
                                    // writePlainTextHeader, which writes null as Guid.Empty.
                                    if (pth.OrganizationId != Guid.Empty) { sdx.OrganizationId = pth.OrganizationId; }
                                    _mediaLabel = pth.MediaLabel;
                                    _sdx = sdx;
                                    _customData = pth.CustomData;
                                    _packetData = pth.PacketData;
                                    if (cth.Type != ChunkType.EnvelopedUnencryptedHeader)
                                    {
                                        using (var inner = new ChunkReader(container, EncryptionAlgorithmId.None, null, _environment, false))
                                        {
                                            while (inner.ReadNextChunkHeader())
                                            {
                                                bool processed = false;
                                                DataChunkHeader ihth = inner.ChunkHeader;
                                                // Extension chunks are passed to the handler with a
                                                // null transaction header, because the transaction
                                                // info has not been read yet at this point.
                                                if (ihth.Type >= ChunkType.User)
                                                {
                                                    if (_extensionHandler != null)
                                                    {
                                                        var ms = new MemoryStream();
                                                        InputDataProperties idp = ReadProcessedStream(inner, ms, null, ihth.Algorithm, null, null, _environment.MaxMemoryBuffer);
                                                        inner.ValidateHash(idp.Hash);
                                                        processed = _extensionHandler.ProcessExtension(this, th_result, (short)(ushort)((ushort)ihth.Type - 256), false, ms.ToArray());
                                                    }
                                                    // Fall through to throw error if handler is null or not processed
                                                }
                                                // An extension that no handler accepted is skipped,
                                                // unless its must-understand flag is set.
                                                if (!processed && ihth.MustUnderstand == 1)
                                                {
                                                    throw new UnsupportedContainerFormatException();
                                                }
                                            }
                                        }
                                        // Finishes the header hash. It is compared at the end with
                                        // the copy stored in the encrypted transaction info.
                                        ptHeaderContainerHash = container.ValidateHash(null);
                                    }
                                    _envelopeData = null;
                                    if (cth.Type == ChunkType.EnvelopedUnencryptedHeader)
                                    {
                                        _envelopeData = pth.Envelope.EnvelopeData;
                                        // Enveloped containers stop reading here. They are allowed
                                        // only when the caller asked for the header alone, and
                                        // otherwise they throw.
                                        if ((options & ContainerReadOptions.UnencryptedHeaderOnly) == 0)
                                        {
                                            // Throw exception - enveloped containers can't be opened directly
                                            throw new UnsupportedContainerFormatException("Enveloped container cannot be opened directly");
                                        }
                                        return;
                                    }
                                    break;
                                }

                            case ChunkType.EncryptedData:
                                {
                                    // Encrypted data that appears before any header is rejected.
                                    if (!readDataChunkHeader)
                                    {
                                        throw new ContainerCorruptedException();
                                    }
                                    if (cth.Algorithm.IsEncryptionEnabled)
                                    {
                                        readKey = GetKey(KeyOperation.Decrypt, cth.Algorithm.EncryptionId, null, null);
                                    }
                                    using (var decrypt = new ChunkReader(container, cth.Algorithm.EncryptionId, readKey, _environment))
                                    {
                                        while (decrypt.ReadNextChunkHeader())
                                        {
                                            var th = decrypt.ChunkHeader;
                                            switch (th.Type)
                                            {
                                                case ChunkType.RootDirectory:
                                                    {
                                                        // The directory algorithm is taken from the stored
                                                        // chunk, so a later Write reuses the algorithm the
                                                        // file was saved with.
                                                        _directoryAlgorithm = th.Algorithm;
                                                        try
                                                        {
                                                            // NodeDirectoryReader adds the nodes straight into
                                                            // _nodeMap. th_result is set only if the
                                                            // transaction-info chunk came first, which is the
                                                            // order writeTransaction uses.
                                                            InputDataProperties idp = ReadProcessedStream(decrypt, null, new NodeDirectoryReader(this), th.Algorithm, th_result, null, _environment.MaxMemoryBuffer);
                                                            decrypt.ValidateHash(idp.Hash);
                                                        }
                                                        catch (KeyNotAvailableException)
                                                        {
                                                        }
                                                        break;
                                                    }

                                                case ChunkType.TransactionInfo:
                                                    {
                                                        try
                                                        {
                                                            var ms = new MemoryStream();
                                                            decrypt.InitContentHasher();
                                                            ReadProcessedStream(decrypt, ms, null, th.Algorithm, null, null, _environment.MaxMemoryBuffer);
                                                            decrypt.ValidateHash(null);
                                                            // Cleared before parsing, so if a key is missing or
                                                            // parsing fails, the final header-hash comparison is
                                                            // skipped instead of using a stale value.
                                                            ptHeaderHash = null;
                                                            ms.Position = 0;
                                                            // The body is laid out as the fixed transaction
                                                            // info, then ExtraDataLength bytes of extra data,
                                                            // then the plain-text header hash. This matches
                                                            // writeTransactionHeader.
                                                            TransactionInfo ti = TransactionInfo.Read(ms);
                                                            th_result = new TransactionHeader();
                                                            th_result.CreationTimeUtc = DateTime.FromFileTimeUtc(ti.CreationTimeUtc);
                                                            if (ti.ExtraDataLength > 0)
                                                            {
                                                                th_result.Extra = Util.ReadBytes(ms, ti.ExtraDataLength);
                                                            }
                                                            if (ti.PlainTextHeaderAlgorithm.HashSize > 0)
                                                            {
                                                                ptHeaderHash = Util.ReadBytes(ms, ti.PlainTextHeaderAlgorithm.HashSize);
                                                            }
                                                            if (_extensionHandler != null)
                                                            {
                                                                // Extension type -1 with empty data signals that the
                                                                // transaction header is now available. The flag is
                                                                // true when the outer chunk's low encryption byte is
                                                                // non-zero.
                                                                _extensionHandler.ProcessExtension(this, th_result, -1, (byte)cth.Algorithm.EncryptionId != 0, new byte[0]);
                                                            }
                                                        }
                                                        catch (KeyNotAvailableException)
                                                        {
                                                        }
                                                        break;
                                                    }

                                                // File contents are not loaded during Read; the
                                                // chunk is passed over.
                                                case ChunkType.FileData:
                                                    break;

                                                default:
                                                    {
                                                        if (th.Type >= ChunkType.User && _extensionHandler != null)
                                                        {
                                                            var ms = new MemoryStream();
                                                            InputDataProperties idp = ReadProcessedStream(decrypt, ms, null, th.Algorithm, null, null, _environment.MaxMemoryBuffer);
                                                            decrypt.ValidateHash(idp.Hash);
                                                            // A handler returning true consumes the chunk.
                                                            // Otherwise the must-understand check below decides
                                                            // whether reading fails.
                                                            if (_extensionHandler.ProcessExtension(this, th_result, (short)(ushort)((ushort)th.Type - 256), (byte)cth.Algorithm.EncryptionId != 0, ms.ToArray()))
                                                            {
                                                                break;
                                                            }
                                                        }
                                                        if (th.MustUnderstand == 1)
                                                        {
                                                            throw new UnsupportedContainerFormatException();
                                                        }
                                                        break;
                                                    }
                                            }
                                        }
                                    }
                                    // The encrypted-data chunk must be the last thing in the
                                    // stream. Any trailing bytes count as corruption.
                                    if (container.Position != container.Length)
                                    {
                                        throw new ContainerCorruptedException();
                                    }
                                    break;
                                }

                            default:
                                {
                                    // Unknown top-level chunks are skipped unless flagged
                                    // must-understand.
                                    if (cth.MustUnderstand == 1)
                                    {
                                        throw new UnsupportedContainerFormatException();
                                    }
                                    break;
                                }
                        }
                        if (cth.Type == ChunkType.EncryptedData)
                        {
                            break;
                        }
                        // Chunks seen before the header never trigger the header-only stop. Once a
                        // header has been read, UnencryptedHeaderOnly ends the loop before any
                        // encrypted data.
                        if (!readDataChunkHeader)
                        {
                            continue;
                        }
                        if ((options & ContainerReadOptions.UnencryptedHeaderOnly) != 0)
                        {
                            break;
                        }
                    }
                }
                if (!readDataChunkHeader)
                {
                    throw new ContainerCorruptedException("No header found");
                }
                // The check runs only when both hashes are known. If the transaction info could
                // not be decrypted, or the header was enveloped, it is skipped.
                if (ptHeaderHash != null && ptHeaderHash.Length > 0 && ptHeaderContainerHash != null)
                {
                    if (!CryptoUtil.AreEqual(ptHeaderContainerHash, ptHeaderHash))
                    {
                        throw new ContainerCorruptedException();
                    }
                }
            }
            catch (EndOfStreamException ex)
            {
                throw new ContainerCorruptedException("Container is corrupted", ex);
            }
            finally
            {
                if (readKey != null)
                {
                    readKey.Dispose();
                }
            }
        }

        /// <summary>
        /// Queued extensions are written on the next Write: unencrypted ones in the header,
        /// encrypted ones in the transaction. A null payload becomes an empty array. A merging
        /// write empties the list.
        /// </summary>
        public void AddExtension(short extensionType, byte[] extensionData, ExtensionFlags flags, CompressionAlgorithmId compression)
        {
            _modified = true;
            _extensions.Add(new ExtensionInfo() { Flags = flags, ExtensionType = extensionType, Data = extensionData ?? new byte[0], Compression = compression });
        }

        /// <summary>
        /// Pending transaction nodes shadow committed nodes with the same id, so edits are visible
        /// before they are merged.
        /// </summary>
        public Node FindNode(uint nodeId)
        {
            if (_currentTransaction != null)
            {
                Node n = _currentTransaction.FindNode(nodeId);
                if (n != null)
                    return n;
            }
            Node result;
            if (_nodeMap.TryGetValue(nodeId, out result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// Serializes the header from the current SDX parameters, label, custom and packet data,
        /// followed by the extension bytes. It returns the footer hash that the transaction info
        /// stores.
        /// </summary>
        private byte[] writePlainTextHeader(
            ChunkType ct,
            AlgorithmId plainTextHeader,
            ChunkWriter plainTextWriter,
            byte[] extra)
        {
            var header = new ContainerUnencryptedHeader();
            if (SDXParameters != null)
            {
                header.MediaId = SDXParameters.MediaId;
                // A null organization id is written as Guid.Empty; Read turns Guid.Empty back into
                // null.
                header.OrganizationId = SDXParameters.OrganizationId ?? Guid.Empty;
                header.ServerName = SDXParameters.ServerName;
                header.IsPersonal = SDXParameters.IsPersonal;
            }
            header.MediaLabel = _mediaLabel;
            header.CustomData = _customData;
            if (_packetData != null)
            {
                header.PacketData = _packetData;
            }
            if (extra == null)
            {
                extra = new byte[] { };
            }
            // The length is the fixed header size plus the extension bytes. For example, 40 bytes
            // of extensions give SerializedLength + 40.
            plainTextWriter.WriteChunkHeader(ct, ContainerUnencryptedHeader.SerializedLength + extra.Length, true, plainTextHeader);
            header.Write(plainTextWriter);
            plainTextWriter.Write(extra, 0, extra.Length);
            return plainTextWriter.WriteChunkFooter(null);
        }

        /// <summary>
        /// Writes the inner chunks of the encrypted-data chunk in this order: transaction info,
        /// encrypted extensions, file data, root directory. Read expects the transaction info
        /// before the root directory.
        /// </summary>
        private void writeTransaction(Stream containerStream, Stream outputStream, EncryptionAlgorithmId headerEncryption, Secret chunkHeaderKey, ICancelTrigger cancelTrigger, AlgorithmId ptHeaderAlgorithm, byte[] ptHeaderHash, ContainerWriteOptions writeOptions)
        {
            Transaction t = null;
            // With a source container stream, or with NoData, a full snapshot is built by copying
            // the whole committed tree into a fresh transaction. Otherwise only a copy of the
            // pending transaction is written.
            if (containerStream != null || ((writeOptions & ContainerWriteOptions.NoData) == ContainerWriteOptions.NoData))
            {
                t = new Transaction(this, 100);
                Node root = FindNode(RootNodeId);
                if (root != null)
                {
                    root.CopyRecursivelyTo(t);
                }
            }
            else if (_currentTransaction != null)
            {
                t = new Transaction(_currentTransaction);
            }

            using (var writer = new ChunkWriter(outputStream, headerEncryption, chunkHeaderKey, _environment))
            {
                TransactionHeader th = writeTransactionHeader(writer, ptHeaderAlgorithm, ptHeaderHash);
                if ((writeOptions & ContainerWriteOptions.NoData) != ContainerWriteOptions.NoData)
                {
                    foreach (ExtensionInfo e in _extensions)
                    {
                        if (e.IsEncrypted)
                        {
                            var alg = new AlgorithmId();
                            alg.CompressionId = e.Compression;
                            alg.HashingId = _directoryAlgorithm.HashingId;
                            alg.EncryptionId = _directoryAlgorithm.EncryptionId;
                            writeExtension(writer, e, alg);
                        }
                    }
                }
                // If there is neither a snapshot nor pending changes, no file data or directory
                // chunk is written, only the transaction info and extensions.
                if (t != null)
                {
                    writer.WriteChunkHeader(ChunkType.FileData, -1, true, new AlgorithmId { HashingId = _directoryAlgorithm.HashingId });
                    t.WriteData(containerStream, writer, cancelTrigger, writeOptions);
                    writer.WriteChunkFooter(null);
                    writer.WriteChunkHeader(ChunkType.RootDirectory, -1, true, _directoryAlgorithm);
                    // The directory is streamed from a generator through the compress/encrypt
                    // pipeline. Passing th lets key retrieval see this transaction's header.
                    InputDataProperties idp = WriteProcessedStream(null, t.CreateDirectoryGenerator(writeOptions), writer, _directoryAlgorithm, th, null);
                    writer.WriteChunkFooter(idp.Hash);
                }
            }
            // Merging moves the written nodes into the committed map and resets every modification
            // marker, so IsModified becomes false afterwards.
            if (t != null && (writeOptions & ContainerWriteOptions.MergeTransaction) == ContainerWriteOptions.MergeTransaction)
            {
                t.Merge();
                _modified = false;
                _currentTransaction = null;
                _extensions.Clear();
            }
        }

        /// <summary>
        /// Only SHA-256 is supported; any other id returns null. Failures raised as
        /// InvalidOperationException, such as an empty media id, missing hashes or too-deep
        /// nesting, also return null.
        /// </summary>
        public byte[] CalculateDirectoryHash(HashAlgorithmId hashAlgorithmId)
        {
            try
            {
                return (hashAlgorithmId == HashAlgorithmId.Sha256) ? GetDirectoryHash(false, null) : null;
            }
            catch (InvalidOperationException)
            {
                // Out of resources, no data etc
                return null;
            }
        }

        /// <summary>
        /// Hashes the container's identity, meaning media id, organization id and a 64-byte server
        /// name, followed by a depth-first walk of the tree from Root. When calculateFileHashes is
        /// set, stream hashes that are missing are computed from containerStream.
        /// </summary>
        public byte[] GetDirectoryHash(bool calculateFileHashes, Stream containerStream)
        {
            const int hashAlgId = (int)HashAlgorithmId.Sha256;
            var visitedNodes = new Dictionary<uint, bool>();

            using (HashAlgorithm hash = AlgorithmId.CreateHash((HashAlgorithmId)hashAlgId))
            {
                using (var ms = new MemoryStream())
                {
                    // A missing or empty media id makes the hash meaningless, so the method
                    // refuses to produce one.
                    if (_sdx == null || _sdx.MediaId == Guid.Empty)
                    {
                        throw new InvalidOperationException("Media ID is empty");
                    }
                    ms.Write(_sdx.MediaId.ToByteArray());
                    ms.Write((_sdx.OrganizationId ?? Guid.Empty).ToByteArray());
                    ms.Write(Util.StringToByteArray(_sdx.ServerName, 64));
                    // GetBuffer may return a buffer larger than the data, so only ms.Length bytes
                    // are fed to the hash.
                    byte[] buf = ms.GetBuffer();
                    hash.TransformBlock(buf, 0, (int)ms.Length, buf, 0);
                    addToHash(0, calculateFileHashes, containerStream, hash, Root, visitedNodes);
                    // An empty final block completes the hash after all nodes have been fed in
                    // through TransformBlock.
                    hash.TransformFinalBlock(buf, 0, 0);
                    return hash.Hash;
                }
            }
        }

        /// <summary>
        /// Feeds one node record into the hash, then its children in ascending node-id order. The
        /// visited set stops any node being hashed twice, and the depth limit stops runaway
        /// nesting.
        /// </summary>
        private static void addToHash(int level, bool calculate, Stream containerStream, HashAlgorithm h, INode node, Dictionary<uint, bool> visitedNodes)
        {
            if (level > 1000)
            {
                throw new InvalidOperationException("Too many nested folders");
            }
            if (visitedNodes.ContainsKey(node.NodeId))
            {
                return;
            }
            visitedNodes[node.NodeId] = true;
            using (var ms = new MemoryStream())
            {
                IFileNode fn = node.ToFile();
                IDirectoryNode dn = node.ToDirectory();
                // A leading byte marks the record type: 0 for files, 1 for anything else.
                ms.Write((byte)(fn != null ? 0 : 1));
                byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(node.Name ?? string.Empty);
                // The name length has to fit in the single length byte written below, so names
                // longer than 255 UTF-8 bytes are rejected.
                if (nameBytes.Length > 255)
                {
                    throw new InvalidOperationException("Name '" + node.Name.Substring(0, 64) + "...' is too long");
                }
                ms.Write((byte)nameBytes.Length);
                ms.Write(nameBytes);
                ms.Write((uint)node.Attributes);
                // Times are rounded before hashing so that small differences in stored timestamps
                // do not change the hash.
                ms.Write(roundTime(node.CreationTimeUtc.ToFileTimeUtc()));
                ms.Write(roundTime(node.ModificationTimeUtc.ToFileTimeUtc()));
                ms.Write(roundTime(node.LastAccessTimeUtc.ToFileTimeUtc()));
                IStreamInfo[] streams = new List<IStreamInfo>(node.Streams).ToArray();
                // A file must have at least one stream; a directory may have none.
                if (fn != null && streams.Length == 0)
                {
                    throw new InvalidOperationException("Node " + node.NodeId + ". No streams");
                }
                // Sorting by ordinal name makes the hash independent of the order in which the
                // streams are listed.
                Array.Sort(streams, (a, b) => { return StringComparer.Ordinal.Compare(a.Name ?? string.Empty, b.Name ?? string.Empty); });
                if (streams.Length > 255)
                {
                    throw new InvalidOperationException("Node " + node.NodeId + ". More than 256 streams");
                }
                ms.Write((byte)streams.Length);
                foreach (IStreamInfo si in streams)
                {
                    // Every stream must already use SHA-256, because its stored hash is copied
                    // into this hash as-is.
                    if (si.AlgorithmId.HashingId != HashAlgorithmId.Sha256)
                    {
                        throw new InvalidOperationException("Node " + node.NodeId + ". Hash is not SHA256 ");
                    }
                    if (si.Hash == null)
                    {
                        if (!calculate)
                        {
                            throw new InvalidOperationException("Node " + node.NodeId + ". SHA256 is not available");
                        }
                        // The computed hash is stored back on the stream info, so later calls do
                        // not need to read the data again.
                        using (Stream hs = si.Open(containerStream, true))
                        using (HashAlgorithm sha256 = AlgorithmId.CreateHash(HashAlgorithmId.Sha256))
                        {
                            si.Hash = sha256.ComputeHash(hs);
                        }
                    }
                    byte[] fnameBytes = System.Text.Encoding.UTF8.GetBytes(si.Name ?? string.Empty);
                    if (fnameBytes.Length > 255)
                    {
                        throw new InvalidOperationException("Node " + node.NodeId + ". Stream name is too long");
                    }
                    ms.Write((byte)fnameBytes.Length);
                    ms.Write(fnameBytes);
                    ms.Write((byte)si.AlgorithmId.HashingId);
                    ms.Write(si.Hash);
                }
                byte[] buf = ms.GetBuffer();
                h.TransformBlock(buf, 0, (int)ms.Length, buf, 0);
                if (dn != null)
                {
                    var entries = new List<INode>(dn.Entries).ToArray();
                    // The ids are widened to long before subtracting, so unsigned wrap-around
                    // cannot flip the order. For ids 1 and 3, 1 - 3 gives -2, so the sign is -1;
                    // unsigned subtraction would have produced a huge positive value.
                    Array.Sort(entries, (a, b) => { return Math.Sign((long)a.NodeId - b.NodeId); });
                    foreach (INode c in entries)
                    {
                        addToHash(level + 1, calculate, containerStream, h, c, visitedNodes);
                    }
                }
            }
        }

        /// <summary>
        /// Rounds a FILETIME to the nearest 10,000,000 ticks of 100 ns, which is one second. For
        /// example, 25,000,000 becomes (25,000,000 + 5,000,000) / 10,000,000 = 3, which gives
        /// 30,000,000.
        /// </summary>
        private static ulong roundTime(long filetime)
        {
            const int monthMs = 10000000;
            return (ulong)((filetime + (monthMs / 2)) / monthMs) * monthMs;
        }

        /// <summary>
        /// Writes the transaction-info chunk with compression turned off: the fixed info, then the
        /// extra bytes, then the plain-text header hash. It returns a TransactionHeader with the
        /// same time and extra data, for key retrieval during directory writing.
        /// </summary>
        private TransactionHeader writeTransactionHeader(ChunkWriter cw, AlgorithmId ptHeaderAlg, byte[] ptHeaderHash)
        {
            AlgorithmId alg = _directoryAlgorithm;
            alg.CompressionId = CompressionAlgorithmId.None;
            cw.WriteChunkHeader(ChunkType.TransactionInfo, -1, true, alg);
            var ms = new MemoryStream();
            var ti = new TransactionInfo();
            if (_transactionExtra != null)
            {
                ti.ExtraDataLength = _transactionExtra.Length;
            }
            // The creation time comes from the environment provider, not the system clock, so a
            // test environment can fix it.
            ti.CreationTimeUtc = _environment.GetCurrentTimeUtc().ToFileTimeUtc();
            ti.PlainTextHeaderAlgorithm = ptHeaderAlg;
            ti.Write(ms);
            if (ti.ExtraDataLength > 0)
            {
                ms.Write(_transactionExtra, 0, ti.ExtraDataLength);
            }
            if (ptHeaderHash != null && ptHeaderHash.Length > 0)
            {
                ms.Write(ptHeaderHash, 0, ptHeaderHash.Length);
            }
            ms.Position = 0;
            WriteProcessedStream(ms, null, cw, alg, null, null);
            cw.WriteChunkFooter(null);
            return new TransactionHeader() { CreationTimeUtc = DateTime.FromFileTimeUtc(ti.CreationTimeUtc), Extra = _transactionExtra };
        }

        /// <summary>
        /// Checks the pending transaction first. Otherwise it uses the cached child-to-parent map
        /// over committed nodes and returns the parent only if that parent is itself a committed
        /// node.
        /// </summary>
        public IDirectoryNode FindParent(uint nodeId)
        {
            if (_currentTransaction != null)
            {
                var result = _currentTransaction.FindParent(nodeId);
                if (result != null)
                    return result;
            }
            if (nodeId == RootNodeId)
            {
                return null;
            }
            if (_parentNodes == null)
            {
                _parentNodes = new Dictionary<uint, uint>();
                ChildToParent(_parentNodes);
            }
            uint pId;
            if (_parentNodes.TryGetValue(nodeId, out pId))
            {
                Node p;
                if (_nodeMap.TryGetValue(pId, out p))
                {
                    return p.ToDirectory();
                }
            }
            return null;
        }

        /// <summary>
        /// Fills c2p by asking each committed directory to record its children. Only DirectoryNode
        /// entries contribute.
        /// </summary>
        internal void ChildToParent(Dictionary<uint, uint> c2p)
        {
            foreach (var x in _nodeMap)
            {
                var d = x.Value as DirectoryNode;
                if (d != null)
                {
                    d.ChildToParent(c2p);
                }
            }
        }

        /// <summary>
        /// Replaces any committed node with the same id; it removes first because Dictionary.Add
        /// throws on a duplicate key. It then invalidates the parent cache and raises _maxNodeId
        /// when needed.
        /// </summary>
        public void AddObject(Node p)
        {
            _nodeMap.Remove(p.NodeId);
            p.ResetWritable();
            _nodeMap.Add(p.NodeId, p);
            _parentNodes = null;
            if (p.NodeId > _maxNodeId)
                _maxNodeId = p.NodeId;
        }

        /// <summary>Write a potentially encrypted, potentially compressed, input stream, calculating the hash of the input as written.</summary>
        internal InputDataProperties WriteProcessedStream(
           Stream inputStream,
           IProcessedDataHandler inputHandler,
           Stream outputStream,
           AlgorithmId algorithm,
           TransactionHeader th,
           IStreamInfo si)
        {
            // At least one source is required; if both are given, the handler is used.
            if (inputStream == null && inputHandler == null)
            {
                throw new ArgumentNullException("inputStream");
            }
            Secret key = null;
            try
            {
                if (algorithm.IsEncryptionEnabled)
                {
                    // Data streams use the data key when si is set, otherwise the header key. Each
                    // call fetches its own key and disposes it in finally.
                    key = GetKey(KeyOperation.Encrypt, algorithm.EncryptionId, th, si);
                }
                // Data written to the hash stream is compressed and hashed, then encrypted, then
                // passed through the progress wrapper to the output, so the hash reflects the
                // unprocessed input.
                using (var progress = new ProgressStatus(this, ContainerOperation.Write, si))
                using (var p_outputStream = new ProgressStreamWrapper(outputStream, true, progress))
                using (var encrypt = new EncryptorDecryptorFilterStream(p_outputStream, true, true, algorithm.EncryptionId, key, _environment))
                using (var hash = new CompressHashFilterStream(encrypt, true, CompressionMode.Compress, algorithm, null))
                {
                    if (inputHandler != null)
                    {
                        inputHandler.Process(hash, long.MaxValue, progress);
                    }
                    else
                    {
                        // Read from input stream
                        using (var p_inputStream = new ProgressStreamWrapper(inputStream, true, progress))
                        {
                            Util.CopyStream(p_inputStream, hash, long.MaxValue, progress);
                        }
                    }
                    return hash.InputDataProperties;
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Dispose();
                }
            }
        }

        /// <summary>Read a potentially encrypted, potentially compressed, input stream, calculating the hash of the data as read.</summary>
        internal InputDataProperties ReadProcessedStream(
           Stream inputStream,
           Stream outputStream,
           IProcessedDataHandler outputHandler,
           AlgorithmId algorithm,
           TransactionHeader th,
           IStreamInfo si,
           long maxBytes)
        {
            // A destination is required; if both are given, the handler is used.
            if (outputStream == null && outputHandler == null)
            {
                throw new ArgumentNullException("outputStream");
            }
            Secret key = null;
            try
            {
                if (algorithm.IsEncryptionEnabled)
                {
                    key = GetKey(KeyOperation.Decrypt, algorithm.EncryptionId, th, si);
                }
                // This reverses the write pipeline: progress, then decryption, then decompression
                // and hashing. The returned hash therefore covers the decoded data that callers
                // pass to ValidateHash.
                using (var progress = new ProgressStatus(this, ContainerOperation.Read, si))
                using (var p_inputStream = new ProgressStreamWrapper(inputStream, true, progress))
                using (var decrypt = new EncryptorDecryptorFilterStream(p_inputStream, true, false, algorithm.EncryptionId, key, _environment))
                using (var hash = new CompressHashFilterStream(decrypt, true, CompressionMode.Decompress, algorithm, null))
                {
                    if (outputHandler != null)
                    {
                        // maxBytes caps how much decoded data is consumed. Read passes the
                        // environment's MaxMemoryBuffer to limit what lands in memory.
                        outputHandler.Process(hash, maxBytes, progress);
                    }
                    else
                    {
                        // Write to output stream
                        using (var p_outputStream = new ProgressStreamWrapper(outputStream ?? Stream.Null, true, progress))
                        {
                            Util.CopyStream(hash, p_outputStream, maxBytes, progress);
                        }
                    }
                    return hash.InputDataProperties;
                }
            }
            finally
            {
                if (key != null)
                {
                    key.Dispose();
                }
            }
        }

        /// <summary>
        /// Calls the header-key hook when si is null and the data-key hook otherwise. A missing
        /// hook or a null key both raise KeyNotAvailableException, which Read catches to skip
        /// chunks it cannot decrypt.
        /// </summary>
        public Secret GetKey(KeyOperation operation, EncryptionAlgorithmId algorithm, TransactionHeader th, IStreamInfo si)
        {
            if (_keyRetrieval == null)
            {
                throw new KeyNotAvailableException();
            }
            Secret key;
            if (si == null)
            {
                key = _keyRetrieval.GetHeaderKey(this, operation, algorithm, th);
            }
            else
            {
                key = _keyRetrieval.GetDataKey(this, operation, algorithm, si);
            }
            if (key == null)
            {
                throw new KeyNotAvailableException();
            }
            return key;
        }

        /// <summary>
        /// Parses the decoded root-directory payload: a 32-bit flags word, whose bit 0 sets the
        /// container's ignore-case mode, followed by one chunk per file or directory node. Each
        /// parsed node is inserted straight into the committed map.
        /// </summary>
        class NodeDirectoryReader : IProcessedDataHandler
        {
            public NodeDirectoryReader(Container container)
            {
                _container = container;
            }
            public void Process(Stream input, long maxValue, ICancelTrigger cancel)
            {
                long position = input.Position;
                using (var container = new ChunkReader(input, EncryptionAlgorithmId.None, null, _container.EnvironmentProvider))
                {
                    uint flags = Util.ReadUInt32(input);
                    _container._ignoreCase = ((flags & 1U) == 1U);
                    if (maxValue != long.MaxValue && position - input.Position > maxValue)
                    {
                        return;
                    }
                    // One 256-byte name buffer is shared by every node constructor in this loop,
                    // instead of being allocated for each node.
                    var name = new byte[256];
                    while (container.ReadNextChunkHeader())
                    {
                        Node n = null;
                        switch (container.ChunkHeader.Type)
                        {
                            case ChunkType.File:
                                n = new FileNode(_container, container, name);
                                break;
                            case ChunkType.Directory:
                                n = new DirectoryNode(_container, container, name);
                                break;
                            default:
                                // Unknown node chunk types are skipped unless flagged
                                // must-understand.
                                if (container.ChunkHeader.MustUnderstand != 0)
                                {
                                    throw new ContainerMustUnderstandException();
                                }
                                break;
                        }
                        if (n != null)
                        {
                            // Nodes are inserted directly rather than through AddObject, so
                            // ResetWritable is not called here; Read has already cleared the
                            // parent cache through Clear.
                            _container._nodeMap.Remove(n.NodeId);
                            _container._nodeMap.Add(n.NodeId, n);
                            _container._maxNodeId = Math.Max(_container._maxNodeId, n.NodeId);
                        }
                    }
                }
            }

            private Container _container;
        }
        #endregion

    }
}
