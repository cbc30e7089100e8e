/*
 * Holds internal integer flag and priority constants for use within this assembly; it has no
 * behavior of its own.
 */
using System.Security.Cryptography;

namespace Obrabex.Common.Crypto
{
	internal class NativeConstants
    {
        internal const int CRYPT_LOCAL = 0x00000001;

        internal const int CRYPT_DOMAIN = 0x00000002;

        internal const int CRYPT_PRIORITY_TOP = 0x00000000;

        internal const int CRYPT_PRIORITY_BOTTOM = -1;
    }
}
