/*
 * Writes chunk framing around content that callers stream through it: a header before the content
 * and an integrity footer after it, both encrypted with the header key unless that algorithm is
 * None. WriteChunkHeader must come first. It records the header and, on a seekable stream, its
 * offset, and it starts a content hash for outer-content chunk types. Write passes bytes to the
 * parent stream and feeds that hash. WriteChunkFooter then patches an unknown size if needed and
 * writes a digest over the header bytes and the content hash.
 */
using System;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    internal class ChunkWriter : StreamWrapper
    {
        readonly EncryptionAlgorithmId _headerEncryption;
        readonly Secret _key;
        readonly IEnvironmentProvider _environment;
        /// <summary>
        /// Running hash over bytes passed to Write. It is non-null only between the header of an
        /// outer-content chunk type and that chunk's footer.
        /// </summary>
        HashAlgorithm _contentHasher;
        /// <summary>
        /// Stream offset of the current header. It is null when the parent cannot seek, and an
        /// unknown size then cannot be patched.
        /// </summary>
        long? _currentChunkHeaderOffset;
        DataChunkHeader _currentChunkHeader;

        long _count;

        internal ChunkWriter(System.IO.Stream stream, EncryptionAlgorithmId headerEncryption, Secret key, IEnvironmentProvider environment)
        {
            _parentStream = stream;
            _leaveOpen = true;
            _headerEncryption = headerEncryption;
            _key = key;
            _environment = environment;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_contentHasher != null)
                    _contentHasher.Clear();
            }
            base.Dispose(disposing);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            base.Write(buffer, offset, count);

            // Only active for outer-content chunk types; for other chunks the caller computes the
            // hash and passes it to WriteChunkFooter.
            if (_contentHasher != null)
                _contentHasher.TransformBlock(buffer, offset, count, null, 0);

            _count += count;
        }

        public void WriteChunkHeader(ChunkType type, long size, bool mustUnderstand, AlgorithmId contentsAlgId)
        {
            DataChunkHeader header = new DataChunkHeader();
            header.Magic = DataChunkHeader.Default;
            header.MustUnderstand = (byte)(mustUnderstand ? 1 : 0);
            
            long margins = 0;
            if (size != -1 && contentsAlgId.IsHashingEnabled)
            {
                margins = AlgorithmId.EstimateEncryptedSize(_headerEncryption, contentsAlgId.HashSize); // integrity footer, as updateChunkSize counts it
            }
            // A size of -1 marks an unknown length and is stored as is, to be patched by
            // WriteChunkFooter. A known size grows by the footer: with a footer that encrypts to
            // 32 bytes, 100 content bytes become 132.
            header.SizeOf = size == -1 ? size : size + margins;
            header.Algorithm = contentsAlgId;
            header.Type = type;
            _currentChunkHeader = header;

            byte[] data = header.ToArray();
            // The offset is taken before the header is written, so updateChunkSize can seek back
            // and overwrite the header in place.
            if (_parentStream.CanSeek)
                _currentChunkHeaderOffset = _parentStream.Position;
            else
                _currentChunkHeaderOffset = null;

            writeData(data);

            _count = 0;

            if (IsHashForOuterContent(type))
            {
                _contentHasher = _currentChunkHeader.Algorithm.CreateHash();
            }
        }

        /// <summary>
        /// True for chunk types whose content hash is built here from Write calls; for every other
        /// type the caller must supply the hash to WriteChunkFooter.
        /// </summary>
        public static bool IsHashForOuterContent(ChunkType ct)
        {
            return ct == ChunkType.UnencryptedHeader || ct == ChunkType.UnencryptedHeaderWithExtensions ||
                  ct == ChunkType.EnvelopedUnencryptedHeader || ct == ChunkType.TransactionInfo || ct == ChunkType.FileData || ct == ChunkType.EncryptedData;
        }

        internal byte[] WriteChunkFooter(byte[] contentHash)
        {
            // The size is patched before the hashing check, so a chunk with hashing off still gets
            // its real size.
            if (_currentChunkHeader.SizeOf == -1)
            {
                updateChunkSize();
            }
            
            if (!_currentChunkHeader.Algorithm.IsHashingEnabled)
                return null;

            // Exactly one source of content hash must exist: the internal hasher for outer-content
            // types, or the argument otherwise. Having both or neither throws.
            if (IsHashForOuterContent(_currentChunkHeader.Type) == (contentHash != null))
                throw new InvalidOperationException("Internal error");

            using (HashAlgorithm hasher = _currentChunkHeader.Algorithm.CreateHash())
            {
                byte[] chunkHeader = _currentChunkHeader.ToArray();
                // The digest covers the header as finally written, including any patched size,
                // followed by the content hash.
                hasher.TransformBlock(chunkHeader, 0, chunkHeader.Length, chunkHeader, 0);

                if (contentHash != null && _contentHasher != null)
                    throw new InvalidOperationException("Internal error");

                if (contentHash == null && _contentHasher != null)
                {
                    // A zero-length TransformFinalBlock only closes the running hash; the one-byte
                    // array is never read.
                    byte[] tmp = new byte[1];
                    _contentHasher.TransformFinalBlock(tmp, 0, 0);
                    contentHash = _contentHasher.Hash;
                }

                if (contentHash == null)
                    throw new InvalidOperationException("Content hash is not set");

                hasher.TransformFinalBlock(contentHash, 0, contentHash.Length);
                byte[] integrity = new byte[hasher.Hash.Length];
                System.Buffer.BlockCopy(hasher.Hash, 0, integrity, 0, integrity.Length);
                writeData(integrity);

                if (_contentHasher != null)
                {
                    _contentHasher.Clear();
                    _contentHasher = null;
                }

                return integrity;
            }
        }

        /// <summary>
        /// Requires a seekable parent. It derives the size from the current end position and adds
        /// the footer size when hashing is on. It then rewrites the header at its saved offset and
        /// returns to the end, so the footer lands after the content.
        /// </summary>
        void updateChunkSize()
        {
            if (!_currentChunkHeaderOffset.HasValue)
                throw new NotSupportedException();

            long dataEnd = _parentStream.Position;
            _currentChunkHeader.SizeOf = dataEnd - _currentChunkHeaderOffset.Value - AlgorithmId.EstimateEncryptedSize(_headerEncryption, 16);
            if (_currentChunkHeader.Algorithm.HashingId != HashAlgorithmId.None)
                _currentChunkHeader.SizeOf += AlgorithmId.EstimateEncryptedSize(_headerEncryption, _currentChunkHeader.Algorithm.HashSize);
            _parentStream.Position = _currentChunkHeaderOffset.Value;

            byte[] data = _currentChunkHeader.ToArray();
            writeData(data);

            _parentStream.Position = dataEnd;
        }

        void writeData(byte[] data)
        {
            if (_headerEncryption == EncryptionAlgorithmId.None)
            {
                _parentStream.Write(data, 0, data.Length);
            }
            else
            {
                byte[] buffer = data;
                if ((_headerEncryption & EncryptionAlgorithmId.PaddingMask) == EncryptionAlgorithmId.None)
                {
                    int block = AlgorithmId.GetBlockSize(_headerEncryption);
                    // With no padding mode the data is zero-filled up to whole blocks, e.g. 20
                    // bytes with 16-byte blocks become 32.
                    buffer = new byte[(data.Length + block - 1) / block * block];
                    System.Buffer.BlockCopy(data, 0, buffer, 0, data.Length);
                }

                // Each call wraps the parent in its own encryptor stream and disposes it once the
                // buffer is written.
                using (EncryptorDecryptorFilterStream s = new EncryptorDecryptorFilterStream(_parentStream, true, true, _headerEncryption, _key, _environment))
                {
                    s.Write(buffer, 0, buffer.Length);
                }
            }
        }
    }
}
