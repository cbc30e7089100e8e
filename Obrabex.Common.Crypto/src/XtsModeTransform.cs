/*
 * Declares shared enums: crypto modes, secret protection levels, password hash choices and secret
 * stream modes. It also declares the sector algorithm ids, whose numeric values are stored as the
 * first byte of sector keys, and a MemoryProtectionScope enum placed in
 * System.Security.Cryptography.
 */
using System;
using System.Security.Cryptography;
using Obrabex.Common.Crypto;
using Obrabex.Common.Crypto.Streams;

namespace Obrabex.Common.Crypto
{
  public enum CryptoMode
  {
    Managed,
    WindowsFips,
  };

  public enum SecretProtection
  {
    none,
    process,
    user,
    machine,
    userPersistent,
    machinePersistent,
    aesEncrypt,
    aesKeyWrap,

    // Spellings used by callers in other parts
    None = none,
    Auto = userPersistent,
    AesKw256 = aesKeyWrap,
    DPAPICurrentMachine = machinePersistent,
    WAX128Bit = aesKeyWrap,
    Base64 = none,
    UTF8 = none
  }

  public enum PasswordHashAlgorithm : int
  {
    NTHash,

    PBKDF2_HMAC_SHA1,
    PBKDF2_HMAC_SHA256,
    PBKDF2_HMAC_SHA512,

    NTHash_PBKDF2_HMAC_SHA1,
    NTHash_PBKDF2_HMAC_SHA256,
    NTHash_PBKDF2_HMAC_SHA512
  }

  public enum SecretStreamMode
  {
    Read,
    Write,
    WriteCompressed,
    WritePaged
  }

  [Obsolete("Use EncryptionAlgorithm instead")]
  public enum SectorEncryptionAlgorithm
  {
    // Auto and Unknown are the same; key generation selects Aes256_1key_CBC for Auto
    Unknown = 0, Auto = 0,
    /// <summary>
    /// 7 and 8 are written into generated keys, so changing them stops stored keys from being
    /// recognised.
    /// </summary>
    Aes256_1key_CBC = 7,
    Aes128_1key_CBC = 8
  }
}

namespace System.Security.Cryptography
{
  public enum MemoryProtectionScope
  {
    SameProcess, CrossProcess, SameLogon
  }
}
