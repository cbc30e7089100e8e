/*
 * Filters a stream in one direction, optionally compressing or decompressing and hashing the
 * uncompressed bytes on the way. In Compress mode, Write sends data through the compressor to the
 * base stream; in Decompress mode, Read pulls it back out. Both count the uncompressed bytes in
 * InputDataProperties and feed the hash, and init sets both up lazily on first use. The hash is
 * finalized when a Read returns 0 or, in Compress mode, on Dispose. It is then checked against an
 * expected hash if one was given.
 */
using System;
using System.Security.Cryptography;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    /// <summary>
    /// Results exposed by the filter: Counter holds the uncompressed bytes passed, and Hash is set
    /// only once the hash is finalized.
    /// </summary>
    public class InputDataProperties
    {
        public long Counter;
        public byte[] Hash;
    }

    public class CompressHashFilterStream : StreamWrapper
    {
        AlgorithmId _algInfo;
        InputDataProperties _idp;
        readonly byte[] _correctHash;
        System.IO.Compression.CompressionMode _mode;
        HashAlgorithm _hash;
        System.IO.Stream _compression;
        bool _eof;

        public InputDataProperties InputDataProperties
        {
            get { return _idp; }
        }

        public CompressHashFilterStream(System.IO.Stream baseStream, bool leaveOpen, System.IO.Compression.CompressionMode mode, AlgorithmId algorithm, byte[] correctHash)
            : base(baseStream, leaveOpen)
        {
            _algInfo = algorithm;
            _idp = new InputDataProperties();
            _mode = mode;
            if (correctHash != null)
            {
                // Copied so later changes to the caller's array do not affect the check.
                _correctHash = new byte[correctHash.Length];
                System.Buffer.BlockCopy(correctHash, 0, _correctHash, 0, correctHash.Length);
            }
        }

        public override bool CanSeek { get { return false; } }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (_mode == System.IO.Compression.CompressionMode.Compress)
                {
                    // init runs here so that a stream never written to still produces a hash of
                    // empty input.
                    init();
                    if (_hash != null)
                        finalizeHash();
                }
                if (_hash != null)
                {
                    _hash.Clear();
                    _hash = null;
                }
                if (_compression != null)
                {
                    _compression.Dispose();
                    _compression = null;
                }
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_mode != System.IO.Compression.CompressionMode.Decompress)
                throw new NotSupportedException();
            if (count == 0 || _eof)
                return 0;

            init();
            // Falls back to the base stream when no compression is configured.
            int read = (_compression ?? _parentStream).Read(buffer, offset, count);
            _idp.Counter += read;

            if (_hash != null)
            {
                // A zero-length read marks the end, so the hash is finalized and verified once;
                // later reads return 0 through _eof. Dispose does not finalize in Decompress mode,
                // so the check runs only if the data is read to its end.
                if (read > 0)
                    _hash.TransformBlock(buffer, offset, read, buffer, offset);
                else
                    finalizeHash();
            }

            if (read == 0)
                _eof = true;

            return read;
        }

        void finalizeHash()
        {
            if (_hash != null)
            {
                _hash.TransformFinalBlock(new byte[1], 0, 0);
                _idp.Hash = _hash.Hash;
                if (_correctHash != null)
                {
                    bool res = true;
                    if (_correctHash.Length != _idp.Hash.Length)
                        res = false;
                    else
                    {
                        // Compares every byte without stopping early; a length or byte mismatch
                        // throws ContainerCorruptedException.
                        for (int i = 0; i < _correctHash.Length; i++)
                        {
                            if (_correctHash[i] != _idp.Hash[i])
                                res = false;
                        }
                    }
                    if (!res)
                        throw new ContainerCorruptedException();
                }
                _hash.Clear();
                _hash = null;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (_mode != System.IO.Compression.CompressionMode.Compress)
                throw new NotSupportedException();

            init();

            (_compression ?? _parentStream).Write(buffer, offset, count);
            _idp.Counter += count;

            // Empty writes are still passed on but are not hashed.
            if (count != 0 && _hash != null)
                _hash.TransformBlock(buffer, offset, count, buffer, offset);
        }

        void init()
        {
            if (_hash == null && _algInfo.HashingId != HashAlgorithmId.None)
                _hash = _algInfo.CreateHash();

            // Only the five listed algorithms get a stream. A null from the factory, or any other
            // id, throws UnsupportedContainerFormatException.
            if (_compression == null && _algInfo.CompressionId != CompressionAlgorithmId.None)
            {
                switch (_algInfo.CompressionId)
                {
                    case CompressionAlgorithmId.Deflate:
                    case CompressionAlgorithmId.GZip:
                    case CompressionAlgorithmId.LZMA:
                    case CompressionAlgorithmId.Brotli:
                    case CompressionAlgorithmId.SnappyCompression:
                        _compression = ContainerFactory.CreateCompressionStream(_algInfo.CompressionId, _parentStream, _mode, true);
                        if (_compression == null)
                            throw new UnsupportedContainerFormatException("Unexpected compression algorithm");
                        break;
                    default:
                        throw new UnsupportedContainerFormatException("Unknown compression algorithm");
                }
            }
        }
    }
}
