/*
 * Encrypts and decrypts a caller's byte array in place through the Windows CryptProtectMemory and
 * CryptUnprotectMemory calls, passing the scope's numeric value as the flags. Both public methods
 * reject null first, then run the shared check, which requires a length that is a multiple of 16
 * and a scope between 0 and 2. Because that check runs before the platform test, bad input fails
 * the same way everywhere, and valid input off Windows throws PlatformNotSupportedException.
 */
using Obrabex.Common.Crypto;
using System.Runtime.InteropServices;

namespace System.Security.Cryptography
{
    //
    // Memory Protection for PCLs
    //
    public sealed class ProtectedMemory
    {
        const int BlockSize = 16;  // block size in bytes

        /// <summary>
        /// The private constructor keeps the class static-only, so callers use Protect and
        /// Unprotect directly.
        /// </summary>
        private ProtectedMemory() { }

        //
        // Encrypt methods
        //
        public static void Protect(byte[] userData, MemoryProtectionScope scope)
        {
            // the algorithm is to encrypt the data in place
            // first check for null
            if (userData == null) { throw new ArgumentNullException("userData"); }

            // check for valid parameters
            check(userData.Length, scope);

            // now do the encryption based on the scope
            uint dwFlags = (uint)scope;
            uint cbData = (uint)userData.Length;
            if (CryptoFactory.IsWindows)
            {
                // The same array is both input and output, so on success userData holds ciphertext
                // of unchanged length; on failure the last Win32 error code becomes the exception.
                if (!NativeMethods.CryptProtectMemory(userData, cbData, dwFlags))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        //
        // Decrypt methods
        //
        public static void Unprotect(byte[] encryptedData, MemoryProtectionScope scope)
        {
            // the algorithm is to decrypt the data in place
            // first check for null
            if (encryptedData == null) { throw new ArgumentNullException("encryptedData"); }

            // now do the decryption based on the scope
            uint dwFlags = (uint)scope;
            uint cbData = (uint)encryptedData.Length;

            // check for valid parameters
            check(encryptedData.Length, scope);

            if (CryptoFactory.IsWindows)
            {
                // Unprotect must get the same scope that Protect was given for this array, because
                // the scope value is passed through unchanged as the flags.
                if (!NativeMethods.CryptUnprotectMemory(encryptedData, cbData, dwFlags))
                {
                    throw new CryptographicException(Marshal.GetLastWin32Error());
                }
            }
            else
            {
                throw new PlatformNotSupportedException();
            }
        }

        private static void check(int size, MemoryProtectionScope scope)
        {
            // For example, a 20-byte array gives 20 % 16 = 4 and is rejected, while 32 bytes
            // passes; an empty array gives 0 and also passes this test.
            if (size % BlockSize != 0) { throw new CryptographicException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Not a multiple of {0} bytes.", BlockSize)); }
            if ((int)scope < 0 || (int)scope > 2)
            { throw new ArgumentException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "Invalid enum value for '{0}'.", "MemoryProtectionScope"), "scope"); }
        }
    }
}
