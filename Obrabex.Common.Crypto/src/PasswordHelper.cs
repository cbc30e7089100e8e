/*
 * Derives password hashes with MD4, with PBKDF2 over HMAC-SHA1/256/512, or with MD4 followed by
 * PBKDF2. It also converts the algorithm, iteration count and salt to and from a
 * "name,iterations,base64salt" string. The string and Secret overloads turn the password into
 * bytes and delegate to the byte-array HashPassword. That method uses BCrypt's PBKDF2 on Windows
 * 6.1 and later and Rfc2898DeriveBytesEx otherwise, and zeroizes temporary password buffers.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Obrabex.Common.Crypto
{
    public static class PasswordHelper
    {
        /// <summary>
        /// CryptoUtil.WithSecret hands the password bytes held by the secret to the byte-array
        /// overload and returns that overload's result.
        /// </summary>
        public static byte[] HashPassword(PasswordHashAlgorithm algorithm, int iterations, Secret password,
            byte[] salt)
        {
            return CryptoUtil.WithSecret(password, passBytes =>
            {
                return HashPassword(algorithm, iterations, passBytes, salt);
            });
        }

        /// <summary>
        /// Example: PBKDF2_HMAC_SHA256 with 10000 iterations and salt {1,2,3,4} gives
        /// "PS2,10000,AQIDBA==". The salt must not be null, even for NTHash, because
        /// Convert.ToBase64String rejects null.
        /// </summary>
        public static string ToString(PasswordHashAlgorithm algorithm, int iterations, byte[] salt)
        {
            var x = algorithm switch
            {
                PasswordHashAlgorithm.NTHash => "#",
                PasswordHashAlgorithm.PBKDF2_HMAC_SHA256 => "PS2",
                PasswordHashAlgorithm.PBKDF2_HMAC_SHA512 => "PS5",
                PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA256 => "#PS2",
                PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA512 => "#PS5",
                PasswordHashAlgorithm.PBKDF2_HMAC_SHA1 => "PS1",
                PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA1 => "#PS1",

                _ => throw new ArgumentOutOfRangeException(nameof(algorithm), algorithm, null)
            };

            return string.Format(
                CultureInfo.InvariantCulture,
                "{0},{1},{2}",
                x,
                iterations,
                Convert.ToBase64String(salt)
            );
        }

        public static void Parse(string algorithmName, out PasswordHashAlgorithm algorithm, out int iterations,
            out byte[] salt)
        {
            if (!TryParse(algorithmName, out algorithm, out iterations, out salt))
                throw new FormatException("Invalid algorithm: " + algorithmName);
        }

        /// <summary>
        /// Parses the format that ToString writes, and treats a null string as empty, which then
        /// fails on the name. Iterations may be omitted only for "#", giving 0; every other
        /// algorithm needs a value of at least 1. The salt is optional and stays null when absent,
        /// and fields past the third are ignored. When false is returned, the out values carry no
        /// meaning.
        /// </summary>
        public static bool TryParse(string algorithmName, out PasswordHashAlgorithm algorithm, out int iterations, out byte[] salt)
        {
            salt = null;
            
            var values = (algorithmName ?? string.Empty)!.Split(',');
            var name = values[0];

            switch (name)
            {
                case "#":
                    algorithm = PasswordHashAlgorithm.NTHash;
                    break;
                case "#PS2":
                    algorithm = PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA256;
                    break;
                case "#PS5":
                    algorithm = PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA512;
                    break;
                case "#PS1":
                    algorithm = PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA1;
                    break;
                case "PS2":
                    algorithm = PasswordHashAlgorithm.PBKDF2_HMAC_SHA256;
                    break;
                case "PS5":
                    algorithm = PasswordHashAlgorithm.PBKDF2_HMAC_SHA512;
                    break;
                case "PS1":
                    algorithm = PasswordHashAlgorithm.PBKDF2_HMAC_SHA1;
                    break;
                default:
                    algorithm = PasswordHashAlgorithm.NTHash;
                    salt = null;
                    iterations = 0;
                    return false;
            }

            if (values.Length > 1)
            {
                if (!int.TryParse(values[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out iterations))
                    return false;
            }
            else
                iterations = 0;

            if (algorithm != PasswordHashAlgorithm.NTHash && iterations < 1)
                return false;

            salt = null;
            if (values.Length > 2) 
            {
                try
                {
                    salt = Convert.FromBase64String(values[2]);
                }
                catch (FormatException)
                {
                    return false;
                } 
            }

            return true;
        }

        public static byte[] HashPassword(PasswordHashAlgorithm algorithm, int iterations, string password,
            byte[] salt)
        {
            // The password is hashed as UTF-16 little-endian bytes, which are cleared in finally
            // even if hashing throws.
            var passbytes = Encoding.Unicode.GetBytes(password);
            try
            {
                return HashPassword(algorithm, iterations, passbytes, salt);
            }
            finally
            {
                Secret.Zeroize(passbytes);
            }
        }

        public static byte[] HashPassword(PasswordHashAlgorithm algorithm, int iterations, byte[] password,
            byte[] salt)
        {
            switch (algorithm)
            {
                case PasswordHashAlgorithm.NTHash:
                    return Md4.Hash(password);
                // The combined modes feed the 16-byte MD4 digest to PBKDF2 as its password. Only
                // that intermediate digest is zeroized, never the caller's array, because password
                // now refers to the new digest.
                case PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA256:
                    {
                        password = Md4.Hash(password);
                        var result = HashPassword(PasswordHashAlgorithm.PBKDF2_HMAC_SHA256, iterations, password, salt);
                        Secret.Zeroize(password);
                        return result;
                    }
                case PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA512:
                    {
                        password = Md4.Hash(password);
                        var result = HashPassword(PasswordHashAlgorithm.PBKDF2_HMAC_SHA512, iterations, password, salt);
                        Secret.Zeroize(password);
                        return result;
                    }
                case PasswordHashAlgorithm.NTHash_PBKDF2_HMAC_SHA1:
                    {
                        password = Md4.Hash(password);
                        var result = HashPassword(PasswordHashAlgorithm.PBKDF2_HMAC_SHA1, iterations, password, salt);
                        Secret.Zeroize(password);
                        return result;
                    }
                case PasswordHashAlgorithm.PBKDF2_HMAC_SHA1:
                case PasswordHashAlgorithm.PBKDF2_HMAC_SHA256:
                case PasswordHashAlgorithm.PBKDF2_HMAC_SHA512:
                    {
                        // Output length equals one hash output: 64 bytes for SHA512, 32 for SHA256
                        // and 20 for SHA1.
                        var method = algorithm == PasswordHashAlgorithm.PBKDF2_HMAC_SHA512
                            ? new { Name = "SHA512", Output = 64 }
                            : algorithm == PasswordHashAlgorithm.PBKDF2_HMAC_SHA256
                            ? new { Name = "SHA256", Output = 32 }
                            : new { Name = "SHA1", Output = 20 };

                        // PBKDF2 requires a salt of at least 4 bytes, so a string parsed by
                        // TryParse without a salt fails here.
                        if (salt == null || salt.Length < 4)
                            throw new ArgumentOutOfRangeException(nameof(salt), "Salt isn't specified or is too short");

                        if (CryptoFactory.IsWindows && Environment.OSVersion.Version >= new Version(6, 1)) // Windows 7 / Server 2008 R2 and higher
                        {
                            const int BCRYPT_ALG_HANDLE_HMAC_FLAG = 8;
                            // Opens an HMAC provider for the named hash. A nonzero status from
                            // either this call or the derivation is thrown as a
                            // CryptographicException carrying that code, and the using block
                            // disposes the handle in every case.
                            var code = NativeMethods.BCryptOpenAlgorithmProvider(out var hAlgorithm, method.Name, null, BCRYPT_ALG_HANDLE_HMAC_FLAG);

                            using (hAlgorithm)
                            {
                                var output = new byte[method.Output];
                                if (code == 0)
                                {
                                    code = NativeMethods.BCryptDeriveKeyPBKDF2(hAlgorithm, password, password.Length, salt, salt.Length, iterations, output, output.Length, 0);
                                }

                                if (code != 0)
                                {
                                    throw new CryptographicException(code);
                                }

                                return output;
                            }
                        }
                        else
                        {
                            // On other platforms and older Windows versions, the managed
                            // Rfc2898DeriveBytesEx runs with the same hash name and output length.
                            using (var pbkdf2 = new Rfc2898DeriveBytesEx(password, salt, iterations, method.Name))
                            {
                                return pbkdf2.GetBytes(method.Output);
                            }
                        }
                    }
                default:
                    throw new ArgumentOutOfRangeException(nameof(algorithm), "Unknown algorithm:" + algorithm.ToString());
            }
        }
    }
}
