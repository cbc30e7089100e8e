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
        int _pos;
        int _f;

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
            var derive = new Rfc2898DeriveBytesEx(password, salt, iterations, hashAlgorithmName);
            using (derive)
            {
                return derive.GetBytes(count);
            }
        }

        public static byte[] GetBytes(Secret password, byte[] salt, int iterations, int count)
        {
            return GetBytes(password, salt, iterations, "HMACSHA1", count);
        }

        byte[] f(byte[] s, int c, int i)
        {
            s[s.Length - 4] = (byte)(i >> 24);
            s[s.Length - 3] = (byte)(i >> 16);
            s[s.Length - 2] = (byte)(i >> 8);
            s[s.Length - 1] = (byte)i;

            byte[] sTemp;
            sTemp = _hmac.ComputeHash(s);
            byte[] ret = sTemp;

            int numHashOctetBytes = _hmac.HashSize / 8;

            for (int k = 1; k < c; k++)
            {
                byte[] tt = _hmac.ComputeHash(sTemp);
                for (int l = 0; l < numHashOctetBytes; l++)
                {
                    ret[l] = (byte)(ret[l] ^ tt[l]);
                }

                sTemp = tt;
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

            int HowManyNums = cb / numHashOctetBytes;

            if ((cb % numHashOctetBytes) != 0)
            {
                HowManyNums++;
            }

            byte[] xpRs = new byte[cb];

            int tgtP = 0;

            if (_pos > 0)
            {
                int oneCachPos = Math.Min(numHashOctetBytes - _pos, cb);
                Buffer.BlockCopy(_buffer, _pos, xpRs, 0, oneCachPos);

                if (oneCachPos >= cb)
                {
                    _pos = (_pos + oneCachPos) % numHashOctetBytes;
                    return xpRs;
                }

                if (((HowManyNums - 1) * numHashOctetBytes + oneCachPos) >= xpRs.Length)
                    HowManyNums--;

                _pos = 0;
                tgtP = oneCachPos;

            }

            byte[] saltImp = new byte[_salt.Length + 4];
            Buffer.BlockCopy(_salt, 0, saltImp, 0, _salt.Length);

            for (int ii = 1; ii <= HowManyNums; ii++)
            {
                _buffer = f(saltImp, _iteration, ++_f);

                int copzS = ii == HowManyNums ? xpRs.Length - tgtP : numHashOctetBytes;

                Buffer.BlockCopy(_buffer, _pos, xpRs, tgtP, copzS);
                tgtP += _pos + copzS;
                _pos = copzS == numHashOctetBytes ? 0 : copzS;

            }

            return xpRs;
        }

        public override void Reset()
        {
            _buffer = null;
            _pos = 0;
            _f = 0;
        }

        protected override void Dispose(bool disposing)
        {
            if (_buffer != null)
            {
                Array.Clear(_buffer, 0, _buffer.Length);
            }

            Array.Clear(_salt, 0, _salt.Length);
            _hmac.Clear();
            base.Dispose(disposing);
        }
    }
}
