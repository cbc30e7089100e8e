/*
 * Derives key bytes by PBKDF2 from a password given as a Secret, as raw bytes or as an already
 * keyed HMAC, using HMAC-SHA1, SHA256 or SHA512. Each block is the HMAC of the salt plus a 4-byte
 * block index, iterated and XORed. GetBytes hands out blocks in order and keeps the unread rest of
 * the last block, so a later call continues the same byte stream. Reset restarts at block 1, and
 * Dispose clears the cached block, the salt and the HMAC.
 */
namespace Obrabex.Common.Crypto
{
    using System;
    using System.Security.Cryptography;

    public class Rfc2898DeriveBytesEx : DeriveBytes
    {
        int _iteration;
        byte[] _salt;
        readonly HMAC _hmac;
        byte[] _buffer;
        /// <summary>
        /// Offset in _buffer of the first unread byte; 0 means nothing is cached.
        /// </summary>
        int _pos;
        /// <summary>
        /// Index of the last computed block; it is incremented before use, so the first block is 1.
        /// </summary>
        int _blockIndex;

        public Rfc2898DeriveBytesEx(Secret password, byte[] salt, int iterations) : this(password, salt, iterations, "HMACSHA1")
        {
        }

        public Rfc2898DeriveBytesEx(Secret password, byte[] salt, int iterations, string hashAlgorithmName)
        {
            if (password == null)
            {
                throw new ArgumentNullException("password");
            }


            Salt = salt;
            IterationCount = iterations;

            // Plain hash names and HMAC names select the same HMAC; any other name throws.
            switch (hashAlgorithmName)
            {
                case "SHA1":
                case "HMACSHA1":
                    _hmac = CryptoFactory.CreateHMACSHA1();
                    break;
                case "HMACSHA256":
                case "SHA256":
                    _hmac = CryptoFactory.CreateHMACSHA256();
                    break;
                case "HMACSHA512":
                case "SHA512":
                    _hmac = CryptoFactory.CreateHMACSHA512();
                    break;
                default:
                    throw new ArgumentOutOfRangeException("hashAlgorithmName", "Invalid HMAC algorithm name: " + hashAlgorithmName);
            }


            // The unprotected copy is disposed as soon as the key is set; the HMAC keeps the key
            // bytes it was given.
            using (var secret = password.Copy().Unprotect())
            {
                _hmac.Key = secret.ToArray();
            }

            _hmac.Initialize();
        }

        public Rfc2898DeriveBytesEx(byte[] password, byte[] salt, int iterations, string hashAlgorithmName) : this(Secret.FromByteArray(password, SecretProtection.none), salt, iterations, hashAlgorithmName)
        {
        }

        public Rfc2898DeriveBytesEx(HMAC hmac, byte[] salt, int iterations)
        {
            Salt = salt;
            IterationCount = iterations;
            // The HMAC is used as passed, so its key must already be set, and Dispose clears it as
            // well.
            _hmac = hmac ?? throw new ArgumentNullException("hmac");
        }

        public int IterationCount
        {
            get => _iteration;
            set
            {
                if (value < 1)
                {
                    throw new ArgumentOutOfRangeException("value", "IterationCount < 1");
                }

                _iteration = value;
            }
        }

        public byte[] Salt
        {
            // Cloning on get and on set keeps the salt fixed against later changes to a caller's
            // array.
            get => (byte[])_salt.Clone();

            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("Salt");
                }

                _salt = (byte[])value.Clone();
            }
        }

        public static byte[] GetBytes(Secret password, byte[] salt, int iterations, string hashAlgorithmName, int count)
        {
            using (var derive = new Rfc2898DeriveBytesEx(password, salt, iterations, hashAlgorithmName))
            {
                return derive.GetBytes(count);
            }
        }

        public static byte[] GetBytes(Secret password, byte[] salt, int iterations, int count)
        {
            return GetBytes(password, salt, iterations, "HMACSHA1", count);
        }

        byte[] ComputeBlock(byte[] saltWithIndex, int iterations, int blockIndex)
        {
            // The block index is written big-endian into the last 4 bytes, so block 1 gives 00 00
            // 00 01.
            saltWithIndex[saltWithIndex.Length - 4] = (byte)(blockIndex >> 24);
            saltWithIndex[saltWithIndex.Length - 3] = (byte)(blockIndex >> 16);
            saltWithIndex[saltWithIndex.Length - 2] = (byte)(blockIndex >> 8);
            saltWithIndex[saltWithIndex.Length - 1] = (byte)blockIndex;

            byte[] u;
            u = _hmac.ComputeHash(saltWithIndex);
            // ret starts as the first HMAC output and collects the XOR of every later one. Each
            // ComputeHash call returns a new array, so moving u on does not touch ret.
            byte[] ret = u;

            int numHashOctetBytes = _hmac.HashSize / 8;

            for (int k = 1; k < iterations; k++)
            {
                byte[] next = _hmac.ComputeHash(u);
                for (int l = 0; l < numHashOctetBytes; l++)
                {
                    ret[l] = (byte)(ret[l] ^ next[l]);
                }

                u = next;
            }

            return ret;

        }

        public override byte[] GetBytes(int cb)
        {
            if (cb < 1)
            {
                throw new ArgumentOutOfRangeException("cb");
            }

            int numHashOctetBytes = _hmac.HashSize / 8;

            // The block count is rounded up: with SHA1 (20 bytes), 40 bytes need 2 blocks and 41
            // need 3.
            int blockCount = cb / numHashOctetBytes;

            if ((cb % numHashOctetBytes) != 0)
            {
                blockCount++;
            }

            byte[] result = new byte[cb];

            int offset = 0;

            // Cached bytes are served first. After a 25-byte SHA1 call, _pos is 5, so 15 bytes of
            // block 2 are waiting.
            if (_pos > 0)
            {
                int cachedCount = Math.Min(numHashOctetBytes - _pos, cb);
                Buffer.BlockCopy(_buffer, _pos, result, 0, cachedCount);

                if (cachedCount >= cb)
                {
                    _pos = (_pos + cachedCount) % numHashOctetBytes;
                    return result;
                }

                // One block fewer is needed when the cached bytes already cover the overhang. With
                // 5 cached bytes and cb 25, blockCount goes from 2 to 1, and that block supplies
                // the remaining 20 bytes.
                if (((blockCount - 1) * numHashOctetBytes + cachedCount) >= result.Length)
                    blockCount--;

                _pos = 0;
                offset = cachedCount;

            }

            // The salt is copied with 4 spare bytes at the end for the block index.
            byte[] saltWithIndex = new byte[_salt.Length + 4];
            Buffer.BlockCopy(_salt, 0, saltWithIndex, 0, _salt.Length);

            for (int ii = 1; ii <= blockCount; ii++)
            {
                _buffer = ComputeBlock(saltWithIndex, _iteration, ++_blockIndex);

                int copyCount = ii == blockCount ? result.Length - offset : numHashOctetBytes;

                Buffer.BlockCopy(_buffer, _pos, result, offset, copyCount);
                offset += _pos + copyCount;
                // A partly used last block leaves _pos at the number of bytes taken, so the next
                // call resumes there.
                _pos = copyCount == numHashOctetBytes ? 0 : copyCount;

            }

            return result;
        }

        public override void Reset()
        {
            // The next GetBytes recomputes from block 1 with the same salt and key.
            _buffer = null;
            _pos = 0;
            _blockIndex = 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (_buffer != null)
            {
                // The cached block holds derived key bytes, so it is wiped.
                Array.Clear(_buffer, 0, _buffer.Length);
            }

            Array.Clear(_salt, 0, _salt.Length);
            _hmac.Clear();
            base.Dispose(disposing);
        }
    }
}
