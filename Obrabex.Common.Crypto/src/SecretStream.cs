/*
 * A Stream that encrypts what is written to it, or decrypts what is read from it, using a random
 * AES key stored in the stream header in wrapped form. It can also compress the payload, or hand
 * the whole format to EncryptedPagedStream for seekable paged data. Nothing touches the underlying
 * stream until the first operation calls getStream. That call writes or parses the header and
 * builds the paged, compression and crypto layers, and reads and writes then go to the outermost
 * layer present. Writers must call FlushFinalBlock or dispose the stream so the last cipher block
 * is written.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
	public class SecretStream : Stream
	{
		/// <summary>
		/// A factory for supplying compression streams.
		/// </summary>
		/// <param name="baseStream">The base stream over which to compress.</param>
		/// <param name="mode">The compression mode.</param>
		/// <param name="leaveOpen">True if when disposing, <paramref name="baseStream"/> should be left open.</param>
		/// <returns>The stream to compress.</returns>
		public delegate System.IO.Stream CompressionStreamFactory(System.IO.Stream baseStream, System.IO.Compression.CompressionMode mode, bool leaveOpen);
		/// <summary>
		/// This is the AES-256 key length in bytes; a read key that unwraps to any other length is
		/// rejected.
		/// </summary>
		const int KeySize = 32;
		/// <summary>
		/// This is one AES block; the IV is stored in clear right after the magic value.
		/// </summary>
		const int IVSize = 16;

		/// <summary>
		/// Written as the first eight bytes of a non-paged stream, in BitConverter byte order.
		/// </summary>
		public const long Magic = 786866244568918284L;
		CryptoStream _crypto;
		SymmetricAlgorithm _aes;
		ICryptoTransform _transform;
		/// <summary>
		/// This is set by FlushFinalBlock so that Dispose does not flush the final block a second
		/// time.
		/// </summary>
		bool _finalBlockFlushed;
		System.IO.Stream _zipStream;
		EncryptedPagedStream _paged;
		Stream _inputStream;
		SecretStreamMode _mode;
		SecretProtection _protection;
		Secret _extraEntropy;
		/// <summary>
		/// Dispose also sets this to true, so a disposed stream does not reinitialize and getStream
		/// throws ObjectDisposedException instead.
		/// </summary>
		bool _initCalled;
		/// <summary>
		/// When this is null, nativeGzip is used.
		/// </summary>
		static CompressionStreamFactory s_compressionStreamFactory;

		/// <summary>
		/// Create a read-only stream on top of the provided data.
		/// </summary>
		/// <param name="stream">The stream to read from.</param>
		/// <param name="extraEntropy">Extra entropy for encrypting with key-wrapping.</param>
		/// <returns>A stream to read from. Dispose when finished.</returns>
		public static SecretStream CreateReader(Stream stream, Secret extraEntropy)
		{
			return new SecretStream(stream, SecretStreamMode.Read, SecretProtection.none, extraEntropy);
		}
		/// <summary>
		/// Create a read-only stream on top of the provided data.
		/// </summary>
		/// <param name="stream">The stream to read from.</param>
		/// <returns>A stream to read from. Dispose when finished.</returns>
		public static SecretStream CreateReader(Stream stream)
		{
			return new SecretStream(stream, SecretStreamMode.Read, SecretProtection.none, null);
		}

		public SecretStream(Stream stream, SecretStreamMode mode, SecretProtection protection, Secret extraEntropy)
		{
			// The entropy is copied because Dispose disposes this field; the caller keeps
			// ownership of the instance it passed.
			if (extraEntropy == null) this._extraEntropy = null;
			else this._extraEntropy = extraEntropy.Copy();
			this._mode = mode;
			this._inputStream = stream;
			this._protection = protection;
			// aesEncrypt is turned into aesKeyWrap, so a key is never stored with plain aesEncrypt
			// protection.
			if (_protection == SecretProtection.aesEncrypt) _protection = SecretProtection.aesKeyWrap;
			_initCalled = false;
		}

		/// <summary>
		/// This is a compression factory that uses the built in .Net GZip.
		/// </summary>
		static Stream nativeGzip(Stream baseStream, CompressionMode mode, bool leaveOpen)
        {
			// Decompression uses the mode constructor, while compression uses the Fastest
			// compression level.
			if (mode != CompressionMode.Compress)
				return new System.IO.Compression.GZipStream(baseStream, mode, leaveOpen);
			return new System.IO.Compression.GZipStream(baseStream, CompressionLevel.Fastest, leaveOpen);
        }
		/// <summary>
		/// Get or set the compression stream factory.
		/// </summary>
		public static CompressionStreamFactory CompressionFactory { get { return s_compressionStreamFactory ?? nativeGzip; } set { s_compressionStreamFactory = value; } }

		/// <summary>
		/// This is called when an operation is needed to breack lazy initialization.
		/// </summary>
		/// <returns>The internal stream to operate on.</returns>
		private Stream getStream()
		{
			// This block runs once. The first call does all the header reads or writes, so
			// constructing the stream never touches the underlying stream.
			if (!_initCalled)
			{
				this._aes = CryptoFactory.CreateAES();
				this._aes.Mode = CipherMode.CBC;
				this._aes.Padding = PaddingMode.PKCS7;
				_transform = null;
				byte[] key = null;
				byte[] iv = null;
				bool isCompressed = false;
				byte[] magic = BitConverter.GetBytes(Magic);
				try
				{
					if (_mode == SecretStreamMode.WritePaged)
					{
						// Paged writing leaves the whole format to EncryptedPagedStream; this
						// class writes no header of its own.
						_paged = new EncryptedPagedStream(_inputStream, true, _protection, _extraEntropy);
						_paged.Initialize(CryptoStreamMode.Write, true);
					}
					else if (_mode == SecretStreamMode.Write || _mode == SecretStreamMode.WriteCompressed)
					{
						// Writing needs a protection to wrap the key with, so none is rejected.
						if (_protection == SecretProtection.none)
							throw new ArgumentOutOfRangeException("protection");
						// The key and IV are random and are copied into plain arrays for the
						// transform; the finally below zeroizes those arrays.
						using (Secret keySecret = Secret.FromRandomBytes(KeySize).Unprotect())
						using (Secret ivSecret = Secret.FromRandomBytes(IVSize).Unprotect())
						{
							key = keySecret.ToArray();
							iv = ivSecret.ToArray();
							isCompressed = _mode == SecretStreamMode.WriteCompressed;
							// The key is wrapped only after its plain bytes have been copied out,
							// so the header carries the wrapped key while encryption uses the
							// plain one.
							keySecret.Protect(_protection, _extraEntropy);
							byte[] protectedKey = keySecret.ToArray();
							// The header holds the 8-byte magic, the 16-byte IV, 1 protection
							// byte, a 4-byte key length and then the wrapped key. With a 40-byte
							// wrapped key, the ciphertext therefore starts at byte 69.
							_inputStream.Write(magic, 0, magic.Length);
							_inputStream.Write(iv, 0, iv.Length);
							_inputStream.WriteByte((byte)_protection);
							_inputStream.Write(BitConverter.GetBytes(protectedKey.Length), 0, 4);
							_inputStream.Write(protectedKey, 0, protectedKey.Length);
							_transform = this._aes.CreateEncryptor(key, iv);
							_crypto = new CryptoStream(_inputStream, _transform, CryptoStreamMode.Write);
							// The first encrypted byte is the compression flag, so a reader learns
							// whether the payload is compressed only after decryption begins.
							_crypto.WriteByte(isCompressed ? (byte)1 : (byte)0);
						}
					}
					else
					{
						// A value other than Magic is either the paged-format marker or bad data.
						long l = BitConverter.ToInt64(read(magic.Length), 0);
						if (l != Magic)
						{
							if (l == 6048847812080190784L)
							{
								_paged = new EncryptedPagedStream(_inputStream, true, _protection, _extraEntropy);
								// The eight marker bytes have already been consumed, so the paged
								// stream is told what was read instead of reading it again.
								_paged.AssumeReadMagic(l);
								_paged.Initialize(CryptoStreamMode.Read, true);
								// The paged path returns early without building crypto or
								// compression layers.
								_initCalled = true;
								return _paged;
							}
							Secret.ThrowBadDataException();
						}
						iv = read(IVSize);
						int prot = _inputStream.ReadByte();
						if (prot == -1) throw new EndOfStreamException();
						SecretProtection ps = (SecretProtection)prot;
						// A reader created with protection none adopts whatever the header
						// records; a reader given a protection requires the header to match it
						// exactly.
						if (_protection == SecretProtection.none)
							_protection = ps;
						else if (_protection != ps)
							Secret.ThrowBadDataException();
						int kl = BitConverter.ToInt32(read(4), 0);
						// The key length is bounded before allocation, so a corrupt length cannot
						// request a negative or very large buffer.
						if (kl < 0 || kl > 10000) Secret.ThrowBadDataException();
						key = read(kl);

						using (Secret keySecret = Secret.FromByteArray(key, _protection))
						{
							keySecret.Unprotect(_extraEntropy);
							// The unwrapped key must be exactly 32 bytes long.
							if (keySecret.Length != KeySize) Secret.ThrowBadDataException();
							key = keySecret.ToArray();
							this._transform = this._aes.CreateDecryptor(key, iv);
							_crypto = new CryptoStream(_inputStream, _transform, CryptoStreamMode.Read);
							isCompressed = _crypto.ReadByte() != 0;
						}
					}
				}
				catch (Exception)
				{
					// On failure the transform is released and the exception is rethrown.
					if (_transform != null) _transform.Dispose();
					throw;
				}
				finally 
				{ 
					// The plain key and IV are zeroized on every path once the transform has been
					// created.
					if (iv != null) Secret.Zeroize(iv);
					if (key != null) Secret.Zeroize(key);
				}
				if (isCompressed)
				{
					// The compression layer sits on top of the crypto stream and leaves it open,
					// so Dispose can close the crypto stream separately and still flush its final
					// block.
					this._zipStream = CompressionFactory(_crypto, _mode == SecretStreamMode.Read ? CompressionMode.Decompress : CompressionMode.Compress, true);
				}
				_initCalled = true;
			}
			// After Dispose, _crypto and _paged are both null, so any later operation throws
			// ObjectDisposedException.
			if (_crypto == null && _paged == null) throw new ObjectDisposedException(this.GetType().Name);
			if (_paged != null) return _paged;
			if (_zipStream != null) return _zipStream;
			return _crypto;
		}
		/// <summary>
		/// Like stream.read but doesn't short-read, it will throw though if the data is wrong.
		/// </summary>
		private byte[] read(int bytes)
		{
			byte[] result = new byte[bytes];
			int offset = 0, read;
			// Reading continues until the count is filled or the stream ends. Asking for 16 bytes
			// when only 10 remain throws EndOfStreamException.
			while ((read = _inputStream.Read(result, offset, bytes)) != 0)
			{
				offset += read;
				bytes -= read;
			}
			if (bytes != 0) throw new EndOfStreamException();
			return result;
		}
		public override bool CanRead { get { return _mode == SecretStreamMode.Read; } }

		/// <summary>
		/// This triggers initialization, because seekability depends on whether the stream turned
		/// out to be paged.
		/// </summary>
		public override bool CanSeek { get { getStream(); return _paged == null ? false : _paged.CanSeek; } }

		public override bool CanWrite { get { return _mode != SecretStreamMode.Read; } }

		public override void Flush() { getStream().Flush(); }

		/// <summary>
		/// Flushes the final block down the data stream.
		/// </summary>
		public void FlushFinalBlock()
		{
			// The outer layer is flushed first, and a compressing layer is closed, so buffered
			// compressed data and its trailer reach the crypto stream before its final padded
			// block is written.
			getStream().Flush();
			if (_zipStream != null && _mode != SecretStreamMode.Read) { _zipStream.Close(); _zipStream = null; }
			if (_paged != null) _paged.FlushFinalBlock();
			if (_crypto != null) _crypto.FlushFinalBlock();
			_finalBlockFlushed = true;
		}

		public override int Read(byte[] buffer, int offset, int count) { return getStream().Read(buffer, offset, count); }

		public override void Write(byte[] buffer, int offset, int count) { getStream().Write(buffer, offset, count); }

		public override void WriteByte(byte value) { getStream().WriteByte(value); }

		public override int ReadByte() { return getStream().ReadByte(); }

		protected override void Dispose(bool disposing)
		{
			try
			{
				if (disposing)
				{
					// Closing the compression layer first pushes its trailing data into the crypto
					// stream ahead of the final block.
					if (_zipStream != null) { _zipStream.Close(); _zipStream = null; }
					// A writer that never called FlushFinalBlock gets the final block flushed
					// here.
					if (!_finalBlockFlushed && _mode != SecretStreamMode.Read)
					{
						FlushFinalBlock();
					}
					if (_paged != null) { _paged.Dispose(); _paged = null; }
					// This stays true when there is no crypto stream or closing it threw; in that
					// case the input stream is closed directly below.
					bool finalBlocked = true;
					if (_crypto != null)
					{
						try 
						{ 
							this._crypto.Close();
							// A successful close of the CryptoStream also closes the input stream
							// it wraps, so the direct close below is skipped.
							finalBlocked = false;
						}
						catch (Exception) { } // It is possible that we're decrypting and we've not read the data that includes the final block marker. 
					}
					_crypto = null;
					if (_transform != null) _transform.Dispose();
					_transform = null;
					if (_aes != null) _aes = null;
					_aes = null;
					if (_extraEntropy != null) _extraEntropy.Dispose();
					_extraEntropy = null;
					// Marking the stream as initialized makes later calls reach the disposed check
					// in getStream instead of trying to read a header.
					_initCalled = true;
					if (finalBlocked && this._inputStream != null)
					{
						try { this._inputStream.Close(); } catch { }
						this._inputStream = null;
					}
				}
			}
			finally 
			{ 
				base.Dispose(disposing); 
			}
		}

		/// <summary>
		/// Length, Position and Seek work only in the paged form; otherwise they throw
		/// NotSupportedException.
		/// </summary>
		public override long Length
		{
			get 
			{
				getStream();
				if (_paged != null) return _paged.Length;
				throw new NotSupportedException();
			}
		}

		public override long Position
		{
			get
			{
				getStream();
				if (_paged != null) return _paged.Position;
				throw new NotSupportedException();
			}
			set
			{
				getStream();
				if (_paged != null) _paged.Position = value;
				else throw new NotSupportedException();
			}
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			getStream();
			if (_paged != null) return _paged.Seek(offset, origin);
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			getStream();
			// Resizing also requires a writing mode.
			if (_paged != null && _mode != SecretStreamMode.Read) _paged.SetLength(value);
			else throw new NotSupportedException();
		}
	}
}
