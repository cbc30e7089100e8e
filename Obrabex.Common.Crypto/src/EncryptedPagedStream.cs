/*
 * Wraps a base stream as a run of AES-CBC encrypted pages that follow a header holding the stored
 * data key, option flags, page size, padding size and a header HMAC. Initialize runs lazily on
 * first use: in read mode it parses and checks the header, and in write mode it makes a random key
 * and writes the header. After that, Read, Write, Seek and SetLength all work on one plaintext
 * page buffer, located by page number and cursor. readPage decrypts the page at the current number
 * and flushDirtyPage encrypts and writes it back, and both find the page through fixOffset. The
 * final page is marked by a complemented offset in its HMAC, or by the low IV bit when there is no
 * integrity check, and only that page carries PKCS7 padding.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
	/// <summary>
	/// Stream which provides encryption and authentication to an underlying stream.
	/// </summary>
	public class EncryptedPagedStream : Stream
	{
		Stream _baseStream;
		readonly bool _leaveOpen;
		SecretProtection _protection;
		Secret _extraEntropy;
		/// <summary>
		/// Null until Initialize picks a mode; once set it never changes.
		/// </summary>
		CryptoStreamMode? _initMode;

		/// <summary>
		/// True once the header has been read or written, which happens at most once.
		/// </summary>
		bool _header;
		bool _disposed;

		/// <summary>
		/// The data key kept in protected form; each crypto step unprotects a copy and zeroizes the
		/// raw bytes afterwards.
		/// </summary>
		Secret _dek;
		SymmetricAlgorithm _aes;

		/// <summary>
		/// _pageNo indexes the page held in _page, and _pagePos is the cursor inside it.
		/// </summary>
		long _pageNo;
		byte[] _page;
		int _pagePos;
		/// <summary>
		/// Base-stream offset of page 0, past the header, its HMAC and any alignment padding.
		/// </summary>
		long _firstPageOffset;
		bool _lastPage;
		/// <summary>
		/// Count of valid plaintext bytes in _page; null means the page at _pageNo is not loaded
		/// yet.
		/// </summary>
		int? _pageSize;

		bool _dirty;
		/// <summary>
		/// Mirrors the base stream position so that repositioning is skipped when it already
		/// matches.
		/// </summary>
		long _baseStreamOffset;
		private readonly EncryptedPagedStreamConfig _config;

		bool _canSeek, _canRead, _canWrite;

		long? _lengthCache;
		/// <summary>
		/// Set after a page change so the next Write loads the existing page before overwriting
		/// part of it.
		/// </summary>
		bool _readPageBeforeWrite;
		long? _assumeReadMagic;

		/// <summary>
		/// The key size fits AES-256, the IV is one AES block, and the HMAC size is the HMAC-SHA256
		/// output length.
		/// </summary>
		internal const int KeySize = 32, IvSize = 16, HmacSize = 32;
		public const long Magic = 6048847812080190784L;


		/// <summary>
		/// Stored as a uint in the header; Integrity adds an HMAC to every page.
		/// </summary>
		[Flags]
		enum Options : uint
		{
			None = 0,
			Integrity = 1,
		}

		public EncryptedPagedStream(Stream stream) : this(stream, false, SecretProtection.none, null)
		{
		}
		public EncryptedPagedStream(Stream stream, bool leaveOpen) : this(stream, leaveOpen, SecretProtection.none, null)
		{
		}
		public EncryptedPagedStream(Stream stream, SecretProtection protection, Secret extraEntropy) : this(stream, false, protection, extraEntropy)
		{
		}
		public EncryptedPagedStream(Stream stream, SecretProtection protection, Secret extraEntropy, EncryptedPagedStreamConfig config) : this(stream, false, protection, extraEntropy, config)
		{
		}
		public EncryptedPagedStream(Stream stream, bool leaveOpen, SecretProtection protection, Secret extraEntropy) : this(stream, leaveOpen, protection, extraEntropy, null)
		{
		}
		/// <summary>
		/// The page size must be a multiple of the AES block so full pages encrypt without padding;
		/// 4096 passes, 4100 throws. aesEncrypt is stored as aesKeyWrap.
		/// </summary>
		public EncryptedPagedStream(Stream stream, bool leaveOpen, SecretProtection protection, Secret extraEntropy, EncryptedPagedStreamConfig config)
		{
			if (stream == null)
				throw new ArgumentNullException(nameof(stream));
			
			_extraEntropy = extraEntropy == null ? null : extraEntropy.Copy();
			_baseStream = stream;
			_baseStreamOffset = 0;
			_leaveOpen = leaveOpen;
			_config = (config != null ? config.Clone() : new EncryptedPagedStreamConfig());
			if (_config.PageSize % IvSize != 0)
				throw new ArgumentException("Invalid page size. Must be multiple of " + IvSize, nameof(config));
			_protection = protection;
			if (_protection == SecretProtection.aesEncrypt)
				_protection = SecretProtection.aesKeyWrap;
		}

		public Stream BaseStream
		{
			get { return _baseStream; }
		}

		/// <summary>
		/// Passing header false settles only the mode and capabilities; nothing is read from or
		/// written to the base stream.
		/// </summary>
		public override bool CanRead
		{
			get
			{
				Initialize(null, false);
				return _canRead;
			}
		}

		public override bool CanSeek
		{
			get
			{
				Initialize(null, false);
				return _canSeek;
			}
		}

		public override bool CanWrite
		{
			get
			{
				Initialize(null, false);
				return _canWrite;
			}
		}

		/// <summary>
		/// Writes a pending page as non-final. A last page is left for FlushFinalBlock so the end
		/// marker and padding are written only once.
		/// </summary>
		public override void Flush()
		{
			if (_baseStream != null)
			{
				if (!_lastPage)
					flushDirtyPage(false);

				_baseStream.Flush();
			}
		}

		/// <summary>
		/// Writes the current dirty page with the final marker when it is the last page.
		/// </summary>
		public void FlushFinalBlock()
		{
			if (!_dirty)
			{
				Flush();
				return;
			}

			flushDirtyPage(_lastPage);
			_baseStream.Flush();
		}

		/// <summary>
		/// Forces header processing, because that is where _page is allocated.
		/// </summary>
		public int PageSize
		{
			get
			{
				Initialize(null, true);
				return _page.Length;
			}
		}

		/// <summary>
		/// Fast path from the decrypted page buffer; otherwise it falls back to the base
		/// implementation, which goes through Read.
		/// </summary>
		public override int ReadByte()
		{
			if (_pageSize.HasValue && _pagePos < _pageSize.Value - 1)
				return _page[_pagePos++];
			return base.ReadByte();
		}

		/// <summary>
		/// Copies from the current page and, when the page is used up, moves to the next one and
		/// decrypts it. With page 4096, cursor 4000 and count 200, it copies 96 bytes, loads the
		/// next page and copies 104. Reading stops at the end of the last page.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			Initialize(CryptoStreamMode.Read, true);

			if (count == 0)
				return 0;

			int ret = 0;
			while (count > 0)
			{
				if (_pageSize.HasValue)
				{
					int amt = Math.Min(count, _pageSize.Value - _pagePos);
					if (amt > 0)
					{
						Buffer.BlockCopy(_page, _pagePos, buffer, offset, amt);
						offset += amt;
						_pagePos += amt;
						count -= amt;
						ret += amt;
					}

					if (count == 0 || _lastPage)
						return ret;
				}

				// Page fully consumed: the page number advances and fixOffset in readPage finds
				// its stored position.
				if (_pageSize.HasValue && _pagePos >= _pageSize)
				{
					_pageSize = null;
					_pagePos = 0;
					_pageNo++;
				}

				readPage(true);
			}
			return ret;
		}

		/// <summary>
		/// For callers that have already read the 8-byte magic; Initialize then moves the header
		/// start back 8 bytes and skips the magic check when the value equals Magic.
		/// </summary>
		public void AssumeReadMagic(long magic)
		{
			_assumeReadMagic = magic;
		}

		public CryptoStreamMode Initialize(CryptoStreamMode? mode, bool header)
		{
			if (_disposed)
				throw new ObjectDisposedException(this.GetType().ToString());

			if (_initMode == null)
			{
				try
				{
					_canSeek = _baseStream.CanSeek;
					_canRead = _baseStream.CanRead;
					_canWrite = _baseStream.CanWrite;
				}
				catch
				{
				}

				// With no mode given, the choice goes: no protection means read; a readable,
				// writable and seekable stream means read if bytes remain after its position, else
				// write; read-only means read; write-only means write; anything else throws.
				if (mode == null)
				{
					if (_protection == SecretProtection.none)
						return Initialize(CryptoStreamMode.Read, header);
					if (_canWrite && _canRead && _canSeek)
						return Initialize((_baseStream.Length - _baseStream.Position) > 0 ? CryptoStreamMode.Read : CryptoStreamMode.Write, header);
					if (!_canWrite)
						return Initialize(CryptoStreamMode.Read, header);
					if (!_canRead)
						return Initialize(CryptoStreamMode.Write, header);
					throw new InvalidOperationException("Cannot determine mode. Call Initialize explicitly.");
				}
				else
					_initMode = mode;
			}

			if (!_header && header)
			{
				// The header starts at the current base position; if Position is unsupported it is
				// taken as 0.
				try { _firstPageOffset = _baseStream.Position; if (_assumeReadMagic != null) _firstPageOffset -= 8; }
				catch { _firstPageOffset = 0; }
				_baseStreamOffset = _firstPageOffset;
				if (_initMode == CryptoStreamMode.Read)
				{
					byte[] buffer = new byte[IvSize];

					// Read order: 8-byte magic, 1 protection byte, 4-byte flags, 4-byte key
					// length, key bytes, 4-byte page size, 4-byte padding size, 32-byte HMAC, then
					// zero padding.
					if (_assumeReadMagic != Magic && BitConverter.ToInt64(readExact(buffer, 0, 8), 0) != Magic)
						Secret.ThrowBadDataException();

					int val = _baseStream.ReadByte();
					if (val == -1)
						throw new EndOfStreamException();
					_baseStreamOffset++;

					SecretProtection protection = (SecretProtection)val;
					// The protection stored in the header is used when none was given; otherwise
					// the two must match.
					if (_protection == SecretProtection.none)
						_protection = protection;
					else if (_protection != protection)
						Secret.ThrowBadDataException();

					Options flags = (Options)BitConverter.ToUInt32(readExact(buffer, 0, 4), 0);
					_config.Integrity = (flags & Options.Integrity) == Options.Integrity;

					int length = BitConverter.ToInt32(readExact(buffer, 0, 4), 0);
					// Bounds checks reject corrupt lengths before any buffer is allocated from
					// them.
					if (length < 0 || length > 10000)
						Secret.ThrowBadDataException();
					byte[] dek = readExact(null, 0, length);

					int pageSize = BitConverter.ToInt32(readExact(buffer, 0, 4), 0);
					if (pageSize < IvSize || pageSize > 256 * 1024 * 1024)
						Secret.ThrowBadDataException();
					_config.PageSize = pageSize;

					int paddingSize = BitConverter.ToInt32(readExact(buffer, 0, 4), 0);
					if (paddingSize < 0 || paddingSize > 256 * 1024)
						Secret.ThrowBadDataException();

					byte[] hmac = readExact(null, 0, HmacSize);

					// Rebuilds the header bytes from the parsed values and checks their HMAC under
					// the raw data key, so a wrong entropy or a changed header field fails here.
					byte[] footer = buildFileHeader(dek, pageSize, paddingSize, flags);
					using (Secret unprotected = Secret.FromByteArray(dek, _protection))
					{
						unprotected.Unprotect(_extraEntropy);
						_dek = unprotected.Copy().Protect();
						byte[] rawKey = unprotected.ToArray();
						try
						{
							using (var hmacAlgo = CryptoFactory.CreateHMACSHA256())
							{
								hmacAlgo.Key = rawKey;
								if (!CryptoUtil.AreEqual(hmac, hmacAlgo.ComputeHash(footer)))
									Secret.ThrowBadDataException();
							}
						}
						finally
						{
							Secret.Zeroize(rawKey);
						}
					}

					int headerLen = hmac.Length + footer.Length;
					if (paddingSize > 0)
					{
						byte[] pad = readExact(null, 0, paddingSize);
						for (int i = 0; i < paddingSize; i++)
						{
							if (pad[i] != 0)
								Secret.ThrowBadDataException();
						}
						_config.AlignHeader = footer.Length + paddingSize;
					}
					else
					{
						_config.AlignHeader = 0;
					}

					// Pages start after the header, its HMAC and the zero padding.
					_firstPageOffset += paddingSize + headerLen;
					_page = new byte[pageSize];

					_pageNo = 0;
					_pagePos = 0;
					// A null page size makes the first Read call readPage.
					_pageSize = null;
					_lastPage = false;
					_dirty = false;
				}
				else
				{
					// Write mode: a fresh random key. The header stores it protected with the
					// chosen protection and entropy, while the HMAC uses the raw key taken before
					// protection.
					_dek = Secret.FromRandomBytes(KeySize).Protect();
					_page = new byte[_config.PageSize];

					using (Secret dek = _dek.Copy().Unprotect())
					{
						byte[] rawKey = dek.ToArray();
						try
						{
							dek.Protect(_protection, _extraEntropy);

							Options options = _config.Integrity ? Options.Integrity : default(Options);
							byte[] footer = buildFileHeader(dek.ToArray(), _page.Length, 0, options);
							int pageHeaderLength = HmacSize + footer.Length;
							int aheader = _config.AlignHeader;
							// Padding that makes the first page start at a multiple of
							// AlignHeader. With header start 0, header plus HMAC 100 and
							// AlignHeader 512: (100+511)/512 = 1, so pad = 512 - 100 - 0 = 412.
							long pad = aheader == 0 ? 0 : ((((_firstPageOffset + pageHeaderLength) + aheader) - 1) / aheader) * aheader - pageHeaderLength - _firstPageOffset;

							// Writes the padding value into the last four header bytes before the
							// HMAC is computed, so the HMAC covers it.
							Buffer.BlockCopy(BitConverter.GetBytes(pad), 0, footer, footer.Length - 4, 4);

							byte[] hmac = null;
							using (var hmacAlgo = CryptoFactory.CreateHMACSHA256())
							{
								hmacAlgo.Key = rawKey;
								hmac = hmacAlgo.ComputeHash(footer);
							}

							// Header, then HMAC, then zeros: the same order the read path expects.
							_baseStream.Write(footer, 0, footer.Length);
							_baseStreamOffset += footer.Length;
							_baseStream.Write(hmac, 0, hmac.Length);
							_baseStreamOffset += hmac.Length;
							if (pad > 0)
							{
								_baseStream.Write(new byte[pad], 0, (int)pad);
								_baseStreamOffset += pad;
							}
							_firstPageOffset += pad + pageHeaderLength;
						}
						finally
						{
							Secret.Zeroize(rawKey);
						}
					}
					// An empty page 0 that is dirty and last, so even an unwritten stream ends
					// with one final page on dispose.
					_dirty = true;
					_pageSize = 0;
					_pageNo = 0;
					_pagePos = 0;
					_lastPage = true;
				}

				// CBC with PKCS7; padding is applied only through TransformFinalBlock on the last
				// page.
				_aes = CryptoFactory.CreateAES();
				_aes.Mode = CipherMode.CBC;
				_aes.Padding = PaddingMode.PKCS7;

				_header = true;
			}

			return _initMode.Value;
		}

		/// <summary>
		/// Fills the page buffer. A full page is written as non-final and the cursor moves to the
		/// next page. If that page already exists it is read before writing; past the end it starts
		/// as a new dirty last page.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			Initialize(CryptoStreamMode.Write, true);

			while (count > 0)
			{
				int amt = Math.Min(_page.Length - _pagePos, count);
				if (amt <= 0)
					break;

				// A write covering a whole page passes false, so only the last-page flag is found
				// and decryption is skipped; the base position is restored afterwards.
				if (_readPageBeforeWrite)
				{
					long pos = _baseStreamOffset;
					readPage(amt < _page.Length);
					setBaseStreamPos(pos);
					_readPageBeforeWrite = false;
				}

				Buffer.BlockCopy(buffer, offset, _page, _pagePos, amt);
				offset += amt;
				count -= amt;
				_pagePos += amt;
				_dirty = true;

				// The page size grows to the furthest byte written; on the last page the cached
				// length follows, so page 2 with 10 bytes and page 4096 gives 8202.
				if (!_pageSize.HasValue || _pageSize < _pagePos)
				{
					_pageSize = _pagePos;
					if (_lastPage)
						_lengthCache = _page.Length * _pageNo + _pageSize;
				}

				if (_pagePos == _page.Length)
				{
					flushDirtyPage(false);
					_pageNo++;
					_pagePos = 0;
					_pageSize = null;
					if (!_lastPage)
						_readPageBeforeWrite = true;
					else
						_dirty = true;
				}
			}
		}

		/// <summary>
		/// Seeks the base stream only when the tracked offset differs.
		/// </summary>
		void setBaseStreamPos(long pos)
		{
			if (_baseStreamOffset == pos)
				return;
			_baseStreamOffset = pos;
			_baseStream.Seek(pos, SeekOrigin.Begin);
		}

		/// <summary>
		/// When not cached, divides the bytes after the header, less one, by the stored size of a
		/// full page to pick the last page (whose padding can make it full size), reads it to get its
		/// plaintext size, caches the total, then restores both positions.
		/// </summary>
		public override long Length
		{
			get
			{
				if (_lengthCache != null)
					return _lengthCache.Value;

				Initialize(null, true);
				long totalPageCount = (_baseStream.Length - _firstPageOffset - 1) / (_config.PageOverheadBytes + _page.Length);
				long pos = Position;
				long basePos = _baseStreamOffset;
				Position = totalPageCount * _page.Length;
				if (!_pageSize.HasValue)
					readPage(true);

				if (!_pageSize.HasValue)
					throw new InvalidDataException();

				_lengthCache = _pageNo * _page.Length + _pageSize.Value;
				Position = pos;
				setBaseStreamPos(basePos);
				return _lengthCache.Value;
			}
		}

		public override long Position
		{
			get
			{
				Initialize(null, true);
				// Page 3 with cursor 100 and page length 4096 gives 12388.
				return _pageNo * _page.Length + _pagePos;
			}
			set
			{
				Seek(value, SeekOrigin.Begin);
			}
		}

		/// <summary>
		/// Splits the absolute position into page number and cursor: 10000 with page 4096 gives
		/// page 2, cursor 1808. Staying on the loaded page moves only the cursor; otherwise the
		/// current page is flushed, final if last, then unloaded.
		/// </summary>
		public override long Seek(long offset, SeekOrigin origin)
		{
			long abspos;
			switch (origin)
			{
				case System.IO.SeekOrigin.Begin:
					abspos = offset;
					break;
				case System.IO.SeekOrigin.Current:
					abspos = Position + offset;
					break;
				case System.IO.SeekOrigin.End:
					abspos = Length + offset;
					break;
				default:
					throw new ArgumentOutOfRangeException(nameof(origin), origin, null);
			}

			if (abspos < 0)
				throw new ArgumentException("Cannot seek before beginning of the stream", nameof(offset));

			Initialize(null, true);

			if (!_canSeek)
				throw new NotSupportedException();

			long newpageno = abspos / _page.Length;
			_pagePos = (int)(abspos % _page.Length);

			// No need to wipe out memory when seeking
			if (_pageSize.HasValue && _pageNo == newpageno)
				return abspos;
		
			flushDirtyPage(_lastPage);

			// Enforce reading the next page
			_pageSize = null;

			_pageNo = newpageno;
			_readPageBeforeWrite = true;

			return abspos;
		}

		/// <summary>
		/// Only shrinking is supported. It seeks to the new end, loads that page, cuts the page
		/// size to the cursor, writes the page as final, truncates the base stream right after it,
		/// and returns to the old position.
		/// </summary>
		public override void SetLength(long value)
		{
			// Quick win
			if (Length == value)
				return;

			// Don't even bother with a sparse stream. Use the full thing.
			if (Length < value)
				throw new NotSupportedException("Sparse steams are not supported");

			// We need to seek back eventually
			long oldPos = Position;
				
			// Seek to intended position
			Seek(value, SeekOrigin.Begin);

			// Capture for later
			long oldBase = _baseStreamOffset;

			// We actually need to modify the page in this case
			if (_readPageBeforeWrite)
			{
				readPage(true);
				setBaseStreamPos(oldBase);
			}

			// Reduce the physical size of the page
			_pageSize = _pagePos;
			_dirty = true;
			_lastPage = true;
			_lengthCache = _pageNo * _page.Length + _pageSize;

			// Write the intended page
			flushDirtyPage(true);

			// Truncate the stream
			_baseStream.SetLength(_baseStreamOffset);

			// Return to original position
			Seek(oldPos, SeekOrigin.Begin);
		}

		public EncryptedPagedStreamConfig Config
		{
			get { return _config; }
		}

		public SecretProtection Protection
		{
			get { return _protection; }
		}

		/// <summary>
		/// Allocates a buffer when none is given and loops until count bytes arrive, keeping
		/// _baseStreamOffset in step; a short stream throws.
		/// </summary>
		private byte[] readExact(byte[] buffer, int offset, int count)
		{
			if (buffer == null)
			{
				buffer = new byte[count];
			}

			int size;
			while ((size = _baseStream.Read(buffer, offset, count)) != 0)
			{
				offset += size;
				count -= size;
				_baseStreamOffset += size;
			}

			if (count != 0)
				throw new EndOfStreamException();

			return buffer;
		}

		/// <summary>
		/// A stored page is IV, ciphertext, then HMAC when integrity is on. With complete false
		/// only the last-page flag is found and the page stays unloaded.
		/// </summary>
		private void readPage(bool complete)
		{
			byte[] buffer = new byte[_page.Length + _config.PageOverheadBytes];
			fixOffset();

			int bytesRead;
			int bytesTotal = 0;
			// Reads until the buffer is full or the base stream ends, since the final page can be
			// shorter.
			while (buffer.Length >= bytesTotal && (bytesRead = _baseStream.Read(buffer, bytesTotal, buffer.Length - bytesTotal)) != 0)
			{
				_baseStreamOffset += bytesRead;
				bytesTotal += bytesRead;
			}

			if (bytesTotal < _config.PageOverheadBytes)
				throw new EndOfStreamException();

			using (Secret debugraw = _dek.Copy().Unprotect())
			{
				byte[] raw = debugraw.ToArray();
				try
				{
					byte[] iv = new byte[IvSize];
					Buffer.BlockCopy(buffer, 0, iv, 0, iv.Length);

					if (_config.Integrity)
					{
						byte[] hmac = new byte[HmacSize];
						Buffer.BlockCopy(buffer, bytesTotal - HmacSize, hmac, 0, HmacSize);

						using (var hmacAlgo = CryptoFactory.CreateHMACSHA256())
						{
							hmacAlgo.Key = raw;

							long pageOffset = _pageNo * _page.Length;
							// A match with the plain page offset means a normal page, and a match
							// with the complemented offset means the final page. Because the
							// offset is hashed, a page moved to another position fails both
							// checks.
							if (CryptoUtil.AreEqual(hmac, computePageHeaderHash(hmacAlgo, pageOffset, iv, buffer, IvSize, bytesTotal - _config.PageOverheadBytes)))
							{
								_lastPage = false;
							}
							else
							{
								hmacAlgo.Initialize();
								hmacAlgo.Key = raw;
								byte[] computedHmac = computePageHeaderHash(hmacAlgo, ~pageOffset, iv, buffer, IvSize, bytesTotal - _config.PageOverheadBytes);
								if (CryptoUtil.AreEqual(hmac, computedHmac))
								{
									_lastPage = true;
								}
								else
								{
									Secret.ThrowBadDataException();
								}
							}
						}
					}
					else
					{
						_lastPage = (iv[0] & (byte)1) != 0;
					}

					if (complete)
					{
						using (ICryptoTransform decryptor = _aes.CreateDecryptor(raw, iv))
						{
							// A normal page is decrypted with TransformBlock only, since it has no
							// padding. The decryptor can hold a block back, so the loop calls
							// again until two calls in a row return nothing.
							if (!_lastPage)
							{
								int pos = 0;
								bool finalPass = false;
								while (pos < _page.Length)
								{
									int size = decryptor.TransformBlock(buffer, IvSize + pos, bytesTotal - _config.PageOverheadBytes - pos, _page, pos);
									pos += size;
									if (size == 0)
									{
										if (finalPass)
											break;
										finalPass = true;
									}
								}
								// Ensure we don't overflow multiple page buffers on the other side due to different page size
								_pageSize = pos;
							}
							else
							{
								// Last page, perform final block to get correct size.
								byte[] ret = decryptor.TransformFinalBlock(buffer, IvSize, bytesTotal - _config.PageOverheadBytes);
								// TransformFinalBlock strips the PKCS7 padding, so its output
								// length is the true size of the last page.
								Buffer.BlockCopy(ret, 0, _page, 0, ret.Length);
								_pageSize = ret.Length;
							}
						}

						if (_lastPage)
							_lengthCache = _page.Length * _pageNo + _pageSize;
					}
					else
					{
						_pageSize = null;
					}
				}
				finally
				{
					Secret.Zeroize(raw);
				}
			}

			_dirty = false;
		}

		/// <summary>
		/// Stored page position is first page offset plus page number times page length plus
		/// overhead; with first 512, page 4096 and overhead 48, page 2 starts at 512 + 2*4144 =
		/// 8800.
		/// </summary>
		private long fixOffset()
		{
			long realPageOffset = _firstPageOffset + _pageNo * (_page.Length + _config.PageOverheadBytes);
			if (_baseStreamOffset != realPageOffset)
			{
				_baseStreamOffset = realPageOffset;
				_baseStream.Position = realPageOffset;
			}
			return realPageOffset;
		}

		/// <summary>
		/// Hashes the 8-byte offset, the IV and the ciphertext in that order, then finalizes; each
		/// call needs a freshly keyed HMAC.
		/// </summary>
		private static byte[] computePageHeaderHash(HMAC hmac, long pageOffset, byte[] iv, byte[] buffer, int offset, int count)
		{
			// Seed
			byte[] pos = BitConverter.GetBytes(pageOffset);
			hmac.TransformBlock(pos, 0, pos.Length, pos, 0);

			// iv
			hmac.TransformBlock(iv, 0, iv.Length, iv, 0);

			// cipher text
			hmac.TransformBlock(buffer, offset, count, buffer, offset);

			// Final block
			hmac.TransformFinalBlock(buffer, offset, 0);
			return hmac.Hash;
		}

		/// <summary>
		/// Every write draws a new random IV. A final page is padded over its valid bytes only;
		/// other pages are encrypted whole, as they are already block-aligned, into a new buffer so
		/// the loaded page stays plain.
		/// </summary>
		private void flushDirtyPage(bool final)
		{
			if (!_dirty)
				return;

			using (Secret debugDek = _dek.Copy().Unprotect())
			{
				// Gen IV
				byte[] iv = new byte[IvSize];
				byte[] raw = debugDek.ToArray();
				try
				{
					CryptoFactory.Random.GetBytes(iv);

					if (!_config.Integrity)
						iv[0] = (byte)((iv[0] & ~1) | (final ? 1 : 0));

					byte[] cipherText;
					using (ICryptoTransform encryptor = _aes.CreateEncryptor(raw, iv))
					{
						if (final)
						{
							cipherText = encryptor.TransformFinalBlock(_page, 0, _pageSize.GetValueOrDefault());
						}
						else
						{
							int pos = 0;
							int size;
							cipherText = new byte[_page.Length];
							while (pos < _page.Length && (size = encryptor.TransformBlock(_page, pos, _page.Length - pos, cipherText, pos)) != 0)
							{
								pos += size;
							}
						}
					}

					long pageOffset = _pageNo * _page.Length;
					byte[] newPage = new byte[cipherText.Length + _config.PageOverheadBytes];
					Buffer.BlockCopy(iv, 0, newPage, 0, iv.Length);
					Buffer.BlockCopy(cipherText, 0, newPage, iv.Length, cipherText.Length);

					if (_config.Integrity)
					{
						byte[] hmac;
						using (var hmacAlgo = CryptoFactory.CreateHMACSHA256())
						{
							hmacAlgo.Key = raw;
							hmac = computePageHeaderHash(hmacAlgo, final ? ~pageOffset : pageOffset, iv, cipherText, 0, cipherText.Length);
						}

						Buffer.BlockCopy(hmac, 0, newPage, iv.Length + cipherText.Length, hmac.Length);
					}

					fixOffset();
					_baseStream.Write(newPage, 0, newPage.Length);
					_baseStreamOffset += newPage.Length;
				}
				finally
				{
					Secret.Zeroize(raw);
					Secret.Zeroize(iv);
				}
			}

			_dirty = false;
		}

		/// <summary>
		/// The read and write paths both build the header here, so the HMAC covers identical bytes;
		/// integers are in BitConverter byte order.
		/// </summary>
		private byte[] buildFileHeader(byte[] encryptedKey, int pageSize, int padSize, Options options)
		{
			MemoryStream stream = new MemoryStream();
			stream.Write(BitConverter.GetBytes(Magic), 0, 8);
			stream.WriteByte((byte)_protection);
			stream.Write(BitConverter.GetBytes((uint)options), 0, 4);
			stream.Write(BitConverter.GetBytes(encryptedKey.Length), 0, 4);
			stream.Write(encryptedKey, 0, encryptedKey.Length);
			stream.Write(BitConverter.GetBytes(pageSize), 0, 4);
			stream.Write(BitConverter.GetBytes(padSize), 0, 4);
			return stream.ToArray();
		}

		/// <summary>
		/// Marks the stream disposed, then writes the final page and releases the cipher, key and
		/// entropy. The base stream is flushed or disposed depending on leaveOpen, and errors from
		/// it are ignored.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					_disposed = true;
					FlushFinalBlock();

					if (_aes != null)
						_aes.Dispose();
					_aes = null;

					if (_dek != null)
						_dek.Dispose();
					_dek = null;

					if (_extraEntropy != null)
						_extraEntropy.Dispose();
					_extraEntropy = null;

					if (_baseStream != null)
					{
						try
						{
							if (_leaveOpen)
							{
								_baseStream.Flush();
							}
							else
							{
								_baseStream.Dispose();
							}
						}
						catch
						{
						}
						finally
						{
							_baseStream = null;
						}
					}
				}
			}
			finally
			{
				base.Dispose(disposing);
			}
		}
	}
}
