/*
 * Hashes a media content stream in a single pass with any mix of MD5, SHA-1 and SHA-256 and stores
 * the whole-stream digests on MediaContents.HashInfo. It can also split the stream into fixed-size
 * parts, each with its own MD5, for a multipart upload. Both CalculateHashes overloads call
 * CalculateHashesAndUploadParts with no part size. One of them may first put a storage tag ahead
 * of the bytes through the private ConcatStreams wrapper, and the digests then cover the tag plus
 * the content.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.ClientServer.CSLib.Extensions
{
    public static class MediaContentsExtensions
    {
        public static void CalculateHashes(this MediaContents @this, Stream stream, DEMHashAlgorithms algorithms, Action<long> progress = null)
        {
            CalculateHashesAndUploadParts (@this, stream, algorithms, null, progress);
        }

        public static void CalculateHashes(this MediaContents @this, string addbccAddress, Stream stream, DEMHashAlgorithms algorithms, Action<long> progress = null)
        {
            // The match is unanchored, so any substring shaped like an email address is enough; an
            // empty or non-matching address leaves the stream as it is.
            if (!string.IsNullOrEmpty (addbccAddress) && System.Text.RegularExpressions.Regex.Match (addbccAddress, "[-'\\w\\._%&={}+#]+@[\\w.-]+\\.[\\w-]{2,}").Success) {
                string addbccAddressLower = addbccAddress.ToLowerInvariant ();
                // Addresses ending with the excluded domain are not tagged; any other address gets
                // the ASCII text "STORAGEID:", the lowercased address and ":" read ahead of the
                // content.
                if (!addbccAddressLower.EndsWith ("vendor.example") && !addbccAddressLower.EndsWith (".vendor.example"))
                    stream = new ConcatStreams (new MemoryStream (System.Text.Encoding.ASCII.GetBytes ("STORAGEID:" + addbccAddressLower + ":")), stream);
            }

            CalculateHashesAndUploadParts (@this, stream, algorithms, null, progress);
        }

        class ConcatStreams : Stream
        {
            readonly Stream[] _streams;

            public ConcatStreams(params Stream[] streams)
            {
                _streams = streams;
            }

            /// <summary>
            /// Keeps reading into the caller's buffer until count is filled or every inner stream
            /// is used up, moving on whenever the current one returns 0; e.g. a 20-byte prefix and
            /// a 65536-byte request give 20 prefix bytes, then up to 65516 more from the next
            /// stream in the same call.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_n >= _streams.Length)
                    return 0;

                var totalRead = 0;
                while (count > 0 && _n < _streams.Length) {
                    var read = _streams[_n].Read(buffer, offset, count);
                    offset += read;
                    count -= read;
                    totalRead += read;

                    if (read == 0)
                        _n++;
                }

                return totalRead;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }

            public override bool CanRead { get { return true; } }

            public override bool CanSeek { get { return false; } }

            public override bool CanWrite { get { return false; } }

            public override long Length { get { throw new NotSupportedException(); } }

            public override long Position
            {
                get { throw new NotSupportedException(); }
                set { throw new NotSupportedException(); }
            }

            public override void SetLength(long value)
            {
                throw new NotSupportedException();
            }

            public override long Seek(long offset, SeekOrigin origin)
            {
                throw new NotSupportedException();
            }

            public override void Flush()
            {
            }

            /// <summary>
            /// Index of the inner stream being read; once it reaches the array length, every Read
            /// returns 0.
            /// </summary>
            private int _n;
        }

        /// <summary>
        /// Returns the part list only when a part size is given and the stream is longer than it;
        /// otherwise it returns null, and HashInfo is still set whenever hashing ran.
        /// </summary>
        public static UploadPart[] CalculateHashesAndUploadParts(this MediaContents @this, Stream stream, DEMHashAlgorithms algorithms, long? uploadPartSize, Action<long> progress)
        {
            @this.HashInfo = null;

            if (stream == null || ((algorithms == DEMHashAlgorithms.None) && !uploadPartSize.HasValue))
                return null;

            var buffer = new byte[64 * 1024];
            var allHashes = new List<System.Security.Cryptography.HashAlgorithm>();
            var partHashes = new List<System.Security.Cryptography.HashAlgorithm>();
            var overallHashInfos = new List<HashInfo>();
            var parts = new List<UploadPart>();
            try {
                createHashes(algorithms, allHashes);

                // Stream.Length is read only when a part size is given, so the null part size from
                // CalculateHashes lets a non-seekable stream such as ConcatStreams through.
                if (uploadPartSize.HasValue && (stream.Length > uploadPartSize.Value))
                    createHashes(DEMHashAlgorithms.MD5, partHashes);

                long thisOffset = 0;
                long nextOffset = 0;
                long blockSize = 0;

                // Each outer pass reads one part, capping each read at the space left in that
                // part; e.g. with part size 102400 and a 150000-byte stream, pass one reads 65536
                // + 36864 (part at 0), pass two reads 47600 (part at 102400), and pass three reads
                // nothing and ends the loop.
                do {
                    long remainingPartSize = uploadPartSize.HasValue ? uploadPartSize.Value : long.MaxValue;
                    blockSize = 0;
                    int count = 0;

                    while ((remainingPartSize != 0) && ((count = stream.Read(buffer, 0, (int)Math.Min(remainingPartSize, buffer.Length))) != 0)) {
                        // The reported offset excludes the block just read.
                        if (progress != null)
                            progress(thisOffset);

                        foreach (var hash in allHashes)
                            hash.TransformBlock(buffer, 0, count, buffer, 0);

                        foreach (var hash in partHashes)
                            hash.TransformBlock(buffer, 0, count, buffer, 0);

                        thisOffset += count;
                        blockSize += count;
                        remainingPartSize -= count;
                    }

                    foreach (var hash in partHashes) {
                        // An empty final block completes the part digest, and Initialize resets it
                        // for the next part; an empty trailing pass adds no part.
                        hash.TransformFinalBlock(buffer, 0, 0);

                        if (blockSize != 0)
                            parts.Add(toPart(hash, nextOffset, blockSize));

                        hash.Initialize();
                    }

                    nextOffset = thisOffset;
                } while (blockSize != 0);

                foreach (var hash in allHashes) {
                    hash.TransformFinalBlock(buffer, 0, 0);

                    // Inserting at the front reverses creation order, so with all three algorithms
                    // HashInfo lists SHA-256, SHA-1, MD5.
                    overallHashInfos.Insert(0, toInfo(hash, null, 0));
                }

                @this.HashInfo = overallHashInfos.ToArray();
                // A stream that fits in one part gets whole-stream digests only, and
                // UploadPartSize keeps its earlier value.
                if (!uploadPartSize.HasValue || thisOffset <= uploadPartSize.Value)
                    return null;

                @this.UploadPartSize = uploadPartSize.Value;
                return parts.ToArray();
            }
            finally {
                foreach (HashAlgorithm hash in allHashes)
                    hash?.Clear();
                foreach (HashAlgorithm hash in partHashes)
                    hash?.Clear();
            }
        }

        static UploadPart toPart(System.Security.Cryptography.HashAlgorithm h, long offset, long chunkSize)
        {
            return new UploadPart () {
                Md5Value = h.Hash,
                Offset = offset,
                Size = chunkSize
            };
        }

        /// <summary>
        /// Labels the digest by runtime type and falls back to SHA512 for anything not MD5, SHA-1
        /// or SHA-256.
        /// </summary>
        static HashInfo toInfo(System.Security.Cryptography.HashAlgorithm h, long? offset, long chunkSize)
        {
            var alg = (h is MD5) ? DEMHashAlgorithms.MD5 : (h is SHA1) ? DEMHashAlgorithms.SHA1 : (h is SHA256) ? DEMHashAlgorithms.SHA256 : DEMHashAlgorithms.SHA512;
            return new HashInfo {
                Algorithm = alg,
                Value = h.Hash
            };
        }

        /// <summary>
        /// Adds one hasher per set flag, in the order MD5, SHA-1, SHA-256.
        /// </summary>
        static void createHashes(DEMHashAlgorithms algorithms, IList<System.Security.Cryptography.HashAlgorithm> hashes)
        {
            if ((algorithms & DEMHashAlgorithms.MD5) != DEMHashAlgorithms.None)
                hashes.Add(CryptoFactory.CreateMD5());

            if ((algorithms & DEMHashAlgorithms.SHA1) != DEMHashAlgorithms.None)
                hashes.Add(CryptoFactory.CreateSHA1());

            if ((algorithms & DEMHashAlgorithms.SHA256) != DEMHashAlgorithms.None)
                hashes.Add(CryptoFactory.CreateSHA256());
        }
    }
}
