using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
    /// <summary>
    /// Creates the algorithm objects used across the libraries and tells the platform apart.
    /// </summary>
    public static class CryptoFactory
    {
        static bool s_capiAes;

        public static bool IsMono { get; } = Type.GetType("Mono.Runtime") != null;

        public static bool IsWindows { get; } = RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

        public static RandomNumberGenerator Random { get; } = RandomNumberGenerator.Create();

        /// <summary>
        /// Picks the AES implementation once the machine settings are read: the CAPI provider
        /// only on Windows with protected memory (registry DPMem not set) where it imports raw keys.
        /// </summary>
        public static void InitializeFromRegistry()
        {
            s_capiAes = IsWindows && !IsMono && AesCryptoServiceProviderFixed.IsCompatible && Secret.IsProtectedMemorySupported;
        }

        public static Aes CreateAES()
        {
            return s_capiAes ? new AesCryptoServiceProviderFixed() : Aes.Create();
        }

        public static HMACSHA1 CreateHMACSHA1()
        {
            return new HMACSHA1();
        }

        public static HMACSHA256 CreateHMACSHA256()
        {
            return new HMACSHA256();
        }

        public static HMACSHA512 CreateHMACSHA512()
        {
            return new HMACSHA512();
        }

        public static SHA1 CreateSHA1()
        {
            return SHA1.Create();
        }

        public static SHA256 CreateSHA256()
        {
            return SHA256.Create();
        }

        public static MD5 CreateMD5()
        {
            return MD5.Create();
        }
    }
}
