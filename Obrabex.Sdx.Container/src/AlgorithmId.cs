/*
 * Describes a container's hash, compression and encryption choices as one byte each, and turns
 * them into .NET crypto objects and size figures. The encryption byte holds both algorithm bits
 * and padding bits, which AlgorithmMask and PaddingMask separate. CreateCryptor, GetBlockSize,
 * GetKeySize and EstimateEncryptedSize all read that byte through the masks and throw
 * NotSupportedException on values they don't know. Encode/Decode work on a byte array and
 * Read/Write work on a stream. All four use the fixed order hash, compression, encryption, which
 * is why SerializedLength is 3.
 */
using System.IO;
using System.Security.Cryptography;

namespace Obrabex.Sdx.Container
{
	/// <summary>
	/// A mutable value type with public fields, so assigning it copies all three ids and later
	/// changes to one copy don't reach the other.
	/// </summary>
	public struct AlgorithmId
	{
		public AlgorithmId(HashAlgorithmId hashAlgorithmId, CompressionAlgorithmId compressionAlgorithmId,
			EncryptionAlgorithmId encryptionAlgorithmId)
		{
			HashingId = hashAlgorithmId;
			CompressionId = compressionAlgorithmId;
			EncryptionId = encryptionAlgorithmId;
		}

		public HashAlgorithmId HashingId;
		public CompressionAlgorithmId CompressionId;
		public EncryptionAlgorithmId EncryptionId;

		/// <summary>
		/// Only the algorithm bits count here, so a value carrying padding bits alone still reports
		/// encryption as disabled.
		/// </summary>
		public bool IsEncryptionEnabled => (EncryptionId & EncryptionAlgorithmId.AlgorithmMask) != 0;
		public bool IsCompressionEnabled => CompressionId != CompressionAlgorithmId.None;
		public bool IsHashingEnabled => HashingId != HashAlgorithmId.None;

		public static readonly AlgorithmId Sha256_GZip_AES256 = new AlgorithmId(
			HashAlgorithmId.Sha256,
			CompressionAlgorithmId.GZip,
			EncryptionAlgorithmId.Aes128CBC | EncryptionAlgorithmId.Aes192CBC | EncryptionAlgorithmId.PKCS7Padding
		);

		public static readonly AlgorithmId Sha256_LZMA_AES256 = new AlgorithmId(
			HashAlgorithmId.Sha256,
			CompressionAlgorithmId.LZMA,
			EncryptionAlgorithmId.Aes128CBC | EncryptionAlgorithmId.Aes192CBC | EncryptionAlgorithmId.PKCS7Padding
		);

		public static readonly AlgorithmId PlainText = new AlgorithmId(
			HashAlgorithmId.None,
			CompressionAlgorithmId.None,
			EncryptionAlgorithmId.None
		);

		/// <summary>
		/// Accepts only None, Sha1 and Sha256. Md5 is not in this list, although CreateHash and
		/// GetHashSize both handle it.
		/// </summary>
		public static bool IsSupported(HashAlgorithmId hashAlgorithmId)
		{
			switch (hashAlgorithmId)
			{
				case HashAlgorithmId.None:
				case HashAlgorithmId.Sha1:
				case HashAlgorithmId.Sha256:
					return true;

				default:
					return false;
			}
		}

		public SymmetricAlgorithm CreateEncryption()
		{
			return CreateCryptor(EncryptionId);
		}

		/// <summary>
		/// Chooses the cipher from the algorithm bits first and the padding from the padding bits
		/// second. Each call returns a new instance that belongs to the caller, or null when the
		/// algorithm bits are None.
		/// </summary>
		public static System.Security.Cryptography.SymmetricAlgorithm CreateCryptor(EncryptionAlgorithmId e)
		{
			SymmetricAlgorithm enc;
			switch (e & EncryptionAlgorithmId.AlgorithmMask)
			{
				case EncryptionAlgorithmId.None:
					enc = null;
					break;

				case EncryptionAlgorithmId.Aes128CBC:
					enc = Obrabex.Common.Crypto.CryptoFactory.CreateAES();
					enc.Mode = CipherMode.CBC;
					enc.KeySize = 128;
					break;

				case EncryptionAlgorithmId.Aes192CBC:
					enc = Obrabex.Common.Crypto.CryptoFactory.CreateAES();
					enc.Mode = CipherMode.CBC;
					enc.KeySize = 192;
					break;

				case EncryptionAlgorithmId.Aes256CBC:
					enc = Obrabex.Common.Crypto.CryptoFactory.CreateAES();
					enc.Mode = CipherMode.CBC;
					enc.KeySize = 256;
					break;

				default:
					// The message shows the whole byte, padding bits included, not just the
					// algorithm part.
					throw new System.NotSupportedException("Encryption algorithm #" + (byte)e +
															" is not supported");
			}

			// Padding is only checked when a cipher exists, so None with any padding bits still
			// returns null without throwing.
			if (enc != null)
			{
				switch (e & EncryptionAlgorithmId.PaddingMask)
				{
					case EncryptionAlgorithmId.None:
						enc.Padding = PaddingMode.None;
						break;

					case EncryptionAlgorithmId.PKCS7Padding:
						enc.Padding = PaddingMode.PKCS7;
						break;

					default:
						throw new System.NotSupportedException("Encryption algorithm #" + (byte)e +
																" is not supported");
				}
			}

			return enc;
		}

		public override string ToString()
		{
			return string.Format("{{ Encryption: {0}, Compression: {1}, Hash: {2} }}",
				EncryptionId, CompressionId, HashingId);
		}

		public HashAlgorithm CreateHash()
		{
			return CreateHash(HashingId);
		}

		/// <summary>
		/// Returns null for None, so callers must test the result before hashing with it.
		/// </summary>
		public static System.Security.Cryptography.HashAlgorithm CreateHash(HashAlgorithmId hid)
		{
			switch (hid)
			{
				case HashAlgorithmId.None:
					return null;

				case HashAlgorithmId.Sha1:
					return Common.Crypto.CryptoFactory.CreateSHA1();

				case HashAlgorithmId.Sha256:
					return Common.Crypto.CryptoFactory.CreateSHA256();

				case HashAlgorithmId.Md5:
					return Common.Crypto.CryptoFactory.CreateMD5();

				default:
					throw new System.NotSupportedException("Hash algorithm #" + (byte)hid +
															" is not supported");
			}
		}

		/// <summary>
		/// Worked example with AES (block 16) and PKCS7 on 20 bytes: (20+16)/16*16 = 32, plus a
		/// 16-byte IV gives 48. With 32 bytes, PKCS7 adds a full block: 48 + 16 = 64. With no
		/// padding, 20 bytes round up to 32 and then reach 48 with the IV.
		/// </summary>
		public static long EstimateEncryptedSize(EncryptionAlgorithmId e, long plainTextSize)
		{
			var blockSize = GetBlockSize(e);
			long res;
			// GetBlockSize returns 0 only when the algorithm bits are None, and in that case the
			// size passes through unchanged.
			if (blockSize == 0)
			{
				res = plainTextSize;
			}
			else
			{
				if ((e & EncryptionAlgorithmId.AlgorithmMask) == EncryptionAlgorithmId.None)
				{
					if (plainTextSize % blockSize != 0)
						throw new System.ArgumentOutOfRangeException("plainTextSize", "Plain text size must be even to block size");
					res = plainTextSize;
				}
				else
				{
					switch (e & EncryptionAlgorithmId.PaddingMask)
					{
						case EncryptionAlgorithmId.None:
							res = (plainTextSize + blockSize - 1) / blockSize * blockSize;
							break;

						case EncryptionAlgorithmId.PKCS7Padding:
							res = (plainTextSize + blockSize) / blockSize * blockSize;
							break;

						default:
							throw new System.NotSupportedException();
					}
				}

				// Every encrypted result is one block longer because of the stored initialization
				// vector.
				res += blockSize;   // IV
			}

			return res;
		}

		public long EstimateEncryptedSize(long plainTextSize)
		{
			return EstimateEncryptedSize(EncryptionId, plainTextSize);
		}

		public static int GetBlockSize(EncryptionAlgorithmId id)
		{
			switch (id & EncryptionAlgorithmId.AlgorithmMask)
			{
				case EncryptionAlgorithmId.None:
					return 0;

				case EncryptionAlgorithmId.Aes128CBC:
				case EncryptionAlgorithmId.Aes192CBC:
				case EncryptionAlgorithmId.Aes256CBC:
					return 16;

				default:
					throw new System.NotSupportedException("Encryption algorithm #" + (byte)id +
															" is not supported");
			}
		}

		public int BlockSize => GetBlockSize(EncryptionId);

		/// <summary>
		/// Returns the digest length in bytes: 20 for SHA-1, 32 for SHA-256 and 16 for MD5.
		/// </summary>
		public static int GetHashSize(HashAlgorithmId hashId)
		{
			switch (hashId)
			{
				case HashAlgorithmId.None: return 0;
				case HashAlgorithmId.Sha1: return 20;
				case HashAlgorithmId.Sha256: return 32;
				case HashAlgorithmId.Md5: return 16;
				default:
					throw new System.NotSupportedException("Hash algorithm #" + (byte)hashId +
															" is not supported");
			}
		}

		/// <summary>
		/// Returns the key length in bytes, 16/24/32 for AES-128/192/256, which matches the KeySize
		/// bits that CreateCryptor sets.
		/// </summary>
		public static int GetKeySize(EncryptionAlgorithmId id)
		{
			switch (id & EncryptionAlgorithmId.AlgorithmMask)
			{
				case EncryptionAlgorithmId.None:
					return 0;

				case EncryptionAlgorithmId.Aes128CBC:
					return 16;

				case EncryptionAlgorithmId.Aes192CBC:
					return 24;

				case EncryptionAlgorithmId.Aes256CBC:
					return 32;

				default:
					throw new System.NotSupportedException("Invalid key size");
			}
		}

		public int HashSize => GetHashSize(HashingId);

		public int KeySize => GetKeySize(EncryptionId);

		public const int SerializedLength = 3;

		public static AlgorithmId Decode(byte[] data, int offset)
		{
			return new AlgorithmId
			{
				HashingId = (HashAlgorithmId)data[offset],
				CompressionId = (CompressionAlgorithmId)data[offset + 1],
				EncryptionId = (EncryptionAlgorithmId)data[offset + 2]
			};
		}

		/// <summary>
		/// All three bytes are read before the check, so a short stream throws EndOfStreamException
		/// after it has already consumed the bytes it had.
		/// </summary>
		public static AlgorithmId Read(System.IO.Stream br)
		{
			var a = br.ReadByte();
			var c = br.ReadByte();
			var e = br.ReadByte();
			if (a == -1 || c == -1 || e == -1)
				throw new EndOfStreamException();
			return new AlgorithmId
			{
				HashingId = (HashAlgorithmId)(byte)a,
				CompressionId = (CompressionAlgorithmId)(byte)c,
				EncryptionId = (EncryptionAlgorithmId)(byte)e
			};
		}

		/// <summary>
		/// Writes exactly SerializedLength bytes in the order that Decode reads them back.
		/// </summary>
		public void Encode(byte[] buffer, int offset)
		{
			buffer[offset++] = (byte)HashingId;
			buffer[offset++] = (byte)CompressionId;
			buffer[offset] = (byte)EncryptionId;
		}

		public void Write(System.IO.Stream bw)
		{
			bw.WriteByte((byte)HashingId);
			bw.WriteByte((byte)CompressionId);
			bw.WriteByte((byte)EncryptionId);
		}
	}
}
