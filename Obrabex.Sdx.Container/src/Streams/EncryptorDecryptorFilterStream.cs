/*
 * Encrypts what is written to it, or decrypts what is read from it, with the cipher and padding
 * that an EncryptionAlgorithmId names (AlgorithmId.CreateCryptor). The encrypted form is a fresh
 * random IV of one block followed by the cipher text, which is what AlgorithmId.
 * EstimateEncryptedSize counts. Decryption reads the parent to its end, so a caller bounds it
 * (StreamPartReader). With no cipher (algorithm bits None) the bytes pass through unchanged.
 * Position counts the plain bytes that have passed.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.Container.Streams
{
	public class EncryptorDecryptorFilterStream : StreamWrapper
	{
		private readonly bool _encrypt;
		private readonly EncryptionAlgorithmId _algorithm;
		private readonly Secret _key;
		private readonly IEnvironmentProvider _environment;
		private CryptoStream _crypto;
		private long _position;

		public EncryptorDecryptorFilterStream(Stream parentStream, bool leaveOpen, bool encrypt, EncryptionAlgorithmId algorithm, Secret key, IEnvironmentProvider environment)
			: base(parentStream, leaveOpen)
		{
			_encrypt = encrypt;
			_algorithm = algorithm;
			_key = key;
			_environment = environment;
		}

		public override bool CanRead => !_encrypt;

		public override bool CanWrite => _encrypt;

		public override bool CanSeek => false;

		public override long Length => throw new NotSupportedException();

		public override long Position
		{
			get { return _position; }
			set { throw new NotSupportedException(); }
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override int ReadByte()
		{
			var b = new byte[1];
			return Read(b, 0, 1) == 1 ? b[0] : -1;
		}

		public override void WriteByte(byte value)
		{
			Write(new[] { value }, 0, 1);
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			if (_encrypt)
				throw new NotSupportedException();

			int read;
			try
			{
				read = (init() ?? _parentStream).Read(buffer, offset, count);
			}
			catch (CryptographicException ex)
			{
				throw new ContainerCorruptedException("Data cannot be decrypted", ex);
			}
			_position += read;
			return read;
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!_encrypt)
				throw new NotSupportedException();

			(init() ?? _parentStream).Write(buffer, offset, count);
			_position += count;
		}

		/// <summary>
		/// Writes or reads the IV on first use and returns the crypto stream, or null when the
		/// algorithm has no cipher.
		/// </summary>
		private CryptoStream init()
		{
			if (_crypto != null)
				return _crypto;

			using (var cipher = AlgorithmId.CreateCryptor(_algorithm))
			{
				if (cipher == null)
					return null;

				byte[] iv;
				if (_encrypt)
				{
					using (var random = _environment.GenerateRandom(cipher.BlockSize / 8))
						iv = random.ToArray();
					_parentStream.Write(iv, 0, iv.Length);
				}
				else
				{
					iv = Util.ReadBytes(_parentStream, cipher.BlockSize / 8);
				}

				var transform = CryptoUtil.WithSecret(_key, k =>
				{
					var rgbKey = new byte[AlgorithmId.GetKeySize(_algorithm)];
					Buffer.BlockCopy(k, 0, rgbKey, 0, rgbKey.Length);
					try
					{
						return _encrypt ? cipher.CreateEncryptor(rgbKey, iv) : cipher.CreateDecryptor(rgbKey, iv);
					}
					finally
					{
						Secret.Zeroize(rgbKey);
					}
				});
				_crypto = new CryptoStream(_parentStream, transform, _encrypt ? CryptoStreamMode.Write : CryptoStreamMode.Read, true);
				return _crypto;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				// An encryptor that saw no bytes still writes its IV and final block.
				if (_encrypt)
					init();
				if (_crypto != null)
				{
					_crypto.Dispose();
					_crypto = null;
				}
			}
			base.Dispose(disposing);
		}
	}
}
