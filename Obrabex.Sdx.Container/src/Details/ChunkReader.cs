using System;
using System.IO;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    // Reads what ChunkWriter writes. A chunk is its 16-byte header (encrypted with the header key
    // when header encryption is set: IV and one block), the content, and, when the header's
    // algorithm hashes, the integrity footer hash(header || content hash), encrypted like the header.
    // SizeOf counts the content and the footer. While a chunk is current, Read returns its content
    // only, and ReadNextChunkHeader skips what is left of it.
    internal class ChunkReader : ReadOnlyStreamWrapper
    {
        readonly EncryptionAlgorithmId _headerEncryption;
        readonly Secret _key;
        readonly IEnvironmentProvider _environment;
        readonly bool _hashOuterContent;
        HashAlgorithm _contentHasher;
        DataChunkHeader _chunkHeader;
        long? _chunkOffset;
        bool _inChunk;
        long _contentLeft;
        bool _footerLeft;

        internal ChunkReader(Stream stream, EncryptionAlgorithmId headerEncryption, Secret key, IEnvironmentProvider environment)
            : this(stream, headerEncryption, key, environment, true)
        {
        }

        // hashOuterContent: start the content hash at each chunk whose footer covers its content
        // (ChunkWriter.IsHashForOuterContent), as the writer does; else only InitContentHasher starts it.
        internal ChunkReader(Stream stream, EncryptionAlgorithmId headerEncryption, Secret key, IEnvironmentProvider environment, bool hashOuterContent)
            : base(stream, true)
        {
            _hashOuterContent = hashOuterContent;
            _headerEncryption = headerEncryption;
            _key = key;
            _environment = environment;
        }

        public DataChunkHeader ChunkHeader
        {
            get { return _chunkHeader; }
        }

        // Position of the current chunk's header in the parent, null when the parent can't seek.
        public long? ChunkOffset
        {
            get { return _chunkOffset; }
        }

        int footerSize
        {
            get { return _chunkHeader.Algorithm.IsHashingEnabled ? (int)AlgorithmId.EstimateEncryptedSize(_headerEncryption, _chunkHeader.Algorithm.HashSize) : 0; }
        }

        // Moves to the next chunk; false at the end of the parent.
        public bool ReadNextChunkHeader()
        {
            if (_inChunk)
            {
                skip(_contentLeft + (_footerLeft ? footerSize : 0));
                _inChunk = false;
            }
            clearHasher();

            _chunkOffset = _parentStream.CanSeek ? _parentStream.Position : (long?)null;
            var raw = new byte[AlgorithmId.EstimateEncryptedSize(_headerEncryption, DataChunkHeader.SerializedLength)];
            int first = _parentStream.Read(raw, 0, raw.Length);
            if (first <= 0)
                return false;
            Util.ReadBuffer(_parentStream, raw, first, raw.Length - first);

            _chunkHeader = DataChunkHeader.FromArray(decrypt(raw, DataChunkHeader.SerializedLength));
            if (_chunkHeader.Magic != DataChunkHeader.Default)
                throw new ContainerCorruptedException("Chunk header is corrupted");
            _contentLeft = _chunkHeader.SizeOf - footerSize;
            if (_contentLeft < 0)
                throw new ContainerCorruptedException("Chunk header is corrupted");
            _footerLeft = true;
            _inChunk = true;
            if (_hashOuterContent && ChunkWriter.IsHashForOuterContent(_chunkHeader.Type))
                InitContentHasher();
            return true;
        }

        // Hashes the content read from here on with the chunk's hash algorithm (see ValidateHash).
        public void InitContentHasher()
        {
            clearHasher();
            _contentHasher = _chunkHeader.Algorithm.CreateHash();
        }

        public byte[] ReadAllBytes()
        {
            return Util.ReadBytes(this, (int)_contentLeft);
        }

        // Reads the rest of the content and the footer, and checks the footer against the chunk
        // header and contentHash (or, when null, the hash InitContentHasher started). Returns the
        // footer, or null when the chunk is not hashed.
        public byte[] ValidateHash(byte[] contentHash)
        {
            var buffer = new byte[4096];
            while (Read(buffer, 0, buffer.Length) > 0)
            {
            }

            if (!_chunkHeader.Algorithm.IsHashingEnabled || !_footerLeft)
                return null;

            if (contentHash == null)
            {
                if (_contentHasher == null)
                    throw new InvalidOperationException("Content hash is not set");
                _contentHasher.TransformFinalBlock(buffer, 0, 0);
                contentHash = _contentHasher.Hash;
            }
            clearHasher();

            byte[] expected;
            using (HashAlgorithm hasher = _chunkHeader.Algorithm.CreateHash())
            {
                byte[] header = _chunkHeader.ToArray();
                hasher.TransformBlock(header, 0, header.Length, header, 0);
                hasher.TransformFinalBlock(contentHash, 0, contentHash.Length);
                expected = hasher.Hash;
            }

            _footerLeft = false;
            byte[] integrity = decrypt(Util.ReadBytes(_parentStream, footerSize), expected.Length);
            if (!CryptoUtil.AreEqual(expected, integrity))
                throw new ContainerCorruptedException("Chunk integrity check failed");
            return integrity;
        }

        public override bool CanSeek
        {
            get { return false; }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!_inChunk)
                return 0;
            count = (int)Math.Min(count, _contentLeft);
            if (count <= 0)
                return 0;
            int read = _parentStream.Read(buffer, offset, count);
            if (read <= 0)
                throw new EndOfStreamException();
            if (_contentHasher != null)
                _contentHasher.TransformBlock(buffer, offset, read, buffer, offset);
            _contentLeft -= read;
            return read;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                clearHasher();
            base.Dispose(disposing);
        }

        // The first 'length' bytes of data, decrypted with the header key when headers are encrypted.
        byte[] decrypt(byte[] data, int length)
        {
            if (_headerEncryption == EncryptionAlgorithmId.None)
                return data;

            using (var s = new EncryptorDecryptorFilterStream(new MemoryStream(data), false, false, _headerEncryption, _key, _environment))
            {
                return Util.ReadBytes(s, length);
            }
        }

        void skip(long count)
        {
            var buffer = new byte[4096];
            while (count > 0)
            {
                int read = _parentStream.Read(buffer, 0, (int)Math.Min(buffer.Length, count));
                if (read <= 0)
                    throw new EndOfStreamException();
                count -= read;
            }
        }

        void clearHasher()
        {
            if (_contentHasher != null)
            {
                _contentHasher.Clear();
                _contentHasher = null;
            }
        }
    }
}
