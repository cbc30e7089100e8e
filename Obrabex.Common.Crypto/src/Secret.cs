using System;
using System.Text;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using Microsoft.Win32;

using MS = System.Runtime.InteropServices.Marshal;


namespace Obrabex.Common.Crypto
{
  /// <summary>
  /// A secret block of memory with optional protection.
  /// </summary>
  /// <remarks>
  /// Provides both handling for normal unprotected memory, of specific protection levels.
  /// Handled protected memory requires windows 2000 or higher.
  /// Protection levels 'process', 'user' and 'machine' require XP SP2 or higher. Where protected memory
  /// is not available, protection is performed using simpler/weaker means which do not rely on kernel code.
  /// Information on these technologies/functions:
  ///   <a href="http://msdn2.microsoft.com/en-us/library/aa380261">Data Protection API (DPAPI)</a>
  ///   <a href="http://msdn2.microsoft.com/en-us/library/aa378847.aspx">CryptProtectMemory</a>
  /// </remarks>
  /// <include file='relativePath/Xmldocs.xml' path='extradoc/egscenario/class[@name="Secret"]/*' />    
  public sealed class Secret : IDisposable
  {
    private ZeroizingMemoryHandle _dataWindows;
    private byte[] _dataUnix;
    private int _length;
    private bool _disposed;
    private SecretProtection _protection;

    private static readonly bool s_isProtectedMemorySupported = getProtectedMemory();

    /// <summary>
    /// Constructs a new secret object from the supplied raw data of with a specific
    /// protected level. 
    /// </summary>
    /// <param name="data">The raw data for the secret</param>
    /// <param name="protection">The level of protection to apply to the secret</param>
    public static Secret FromByteArray(byte[] data, SecretProtection protection)
    {
      if (data.Length != 0)
      {
        unsafe
        {
          fixed (byte* p = data)
          {
            return new Secret(p, data.Length, protection);
          }
        }      
      }
      else
      {
        return new Secret();
      }
    }

    /// <summary>
    /// Constructs a new unprotected secret object from the supplied raw data.
    /// </summary>
    public static Secret FromByteArray(byte[] data)
    {
      return FromByteArray(data, SecretProtection.none);
    }

    /// <summary>
    /// Constructs a new secret object from the supplied raw data of with a specific
    /// protected level. The secret is only constructed from the part of the data identified
    /// by offset and count.
    /// </summary>
    /// <param name="data">The raw data for the secret</param>
    /// <param name="offset">The offset from the start of the data to use when constructing the secret</param>
    /// <param name="count">The number of bytes from the specific offset to use when constructing the secret</param>
    /// <param name="protection">The level of protection to apply to the secret</param>
    public static Secret FromByteArray(byte[] data, int offset, int count, SecretProtection protection)
    {
      if (data.Length != 0 && count > 0)
      {
        if (offset < 0 || offset >= data.Length)
        {
          throw new ArgumentOutOfRangeException("offset");
        }

        if (count < 0 || (count + offset) > data.Length)
        {
          throw new ArgumentOutOfRangeException("count");
        }

        unsafe
        {
          fixed (byte* p = data)
          {
            return new Secret(p + offset, count, protection);
          }
        }
      }
      else
      {
        return new Secret();
      }
    }

    /// <summary>
    /// Constructs a new unprotected secret object from the supplied string.
    /// </summary>
    /// <param name="toBeSecured">The string to protect</param>
    /// <remarks>
    /// If a password is supplied as a regular system string, this method copies the string
    /// data to a single location in memory.
    /// </remarks>
    public static Secret FromString(string toBeSecured)
    {
      if (string.IsNullOrEmpty(toBeSecured))
      {
        return new Secret();
      }
      else
      {
        unsafe
        {
          fixed (char* p = toBeSecured.ToCharArray())
          {
            var secret = new Secret();
            secret.init(p, toBeSecured.Length * sizeof(char), SecretProtection.none);
            Zeroize(p, toBeSecured.Length * sizeof(char));
            return secret;
          }
        }     
      }
    }

    /// <summary>
    /// Returns the secret data as an unprotected string.
    /// </summary>
    public unsafe string ToUnprotectedString()
    {
      if (_protection != SecretProtection.none)
        throw new InvalidOperationException("Secret is protected");

      if (_dataUnix != null)
      {
        fixed (byte* ptr = _dataUnix)
        {
          return new string((char*)ptr, 0, Length / sizeof(char));
        }
      }
      else if (_dataWindows == null || _length == 0)
      {
        return string.Empty;
      }
      else
      {
        return new string((char*)_dataWindows.DangerousGetHandle().ToPointer(), 0, Length / sizeof(char));
      }
    }

    /// <summary>
    /// Generates the XML/base64 encoded version of the secret.
    /// </summary>
    /// <include file='relativePath/Xmldocs.xml' path='extradoc/egscenario/class[@name="Secret"]/method[@name="ToXmlString"]/*' />    
    public string ToXmlString()
    {
      if (_protection == SecretProtection.none)
      {
        return Convert.ToBase64String(ToArray());
      }
      else
      {
        return _protection.ToString() + ":" + Convert.ToBase64String(ToArray());
      }
    }
    /// <summary>
    /// Constructs a new secret object from the supplied hex encoded string with a specific
    /// protected level.
    /// </summary>
    /// <param name="hexString">The hex encoded string containing the data for the secret</param>
    /// <param name="protection">The level of protection to apply to the secret</param>
    /// <exception cref="System.ArgumentException">If the hexString is not a valid hex string</exception>
    public static Secret FromHexString(string hexString, SecretProtection protection)
    {
      byte[] data = null;
      try
      {
        data = ParseHexString(hexString);
        return Secret.FromByteArray(data, protection);
      }
      finally
      {
        Secret.Zeroize(data);
      }
    }

    /// <summary>
    /// Converts a hex encoded string into a raw data array.
    /// </summary>
    /// <param name="hexString">The hex encoded string to convert</param>
    /// <returns>The data parsed fromo the hex string as a byte array</returns>
    public static byte[] ParseHexString(string hexString)
    {
      if (hexString == null)
        return null;

      if (hexString.Length == 0)
      {
        return new byte[0] { };        
      }

      if (hexString.Length % 2 != 0)
        throw new ArgumentException("Invalid hex string", "hexString");

      byte[] result = new byte[hexString.Length / 2];

      for (int i = 0; i < hexString.Length; i += 2)
      {
        result[i / 2] = (byte)((fromHex(hexString[i]) << 4) | fromHex(hexString[i + 1]));
      }

      return result;
    }

    private static byte fromHex(char p)
    {
      if (p >= 'a' && p <= 'f')
        return (byte)((byte)(p - 'a') + 10);

      if (p >= 'A' && p <= 'F')
        return (byte)((byte)(p - 'A') + 10);
      
      if (p >= '0' && p <= '9')
        return (byte)((byte)(p - '0'));      

      throw new ArgumentException("Invalid hex character");
    }

    /// <summary>
    /// Generates a Secure object from a XML/base64 encoded version of the secret.
    /// </summary>
    /// <include file='relativePath/Xmldocs.xml' path='extradoc/egscenario/class[@name="Secret"]/method[@name="FromXmlString"]/*' />    
    public static Secret FromXmlString(string xmlString)
    {
      if (string.IsNullOrEmpty(xmlString))
      {
        return null;
      }

      // Avoid matching colon in the encoded data - only allow matching colon in first few chars (where it should be).
      SecretProtection protection;
      string str = xmlString.Substring(0, Math.Min(xmlString.Length, 25)); // 25 is more than long enough for 'userPersistent:'
      string actualXmlString;
      int iPos = str.IndexOf(':');
      
      if (iPos == -1)
      {
        protection = SecretProtection.none;
        actualXmlString = xmlString;
      }
      else
      {
        var protPrefix = str.Substring(0, iPos);
        if (protPrefix == "str")
        {
          return FromString(xmlString.Substring(iPos+1));
        }

        protection = (SecretProtection)Enum.Parse(typeof(SecretProtection), protPrefix, true);
        actualXmlString = xmlString.Substring(iPos + 1);
      }

      byte[] data = null;
      
      try
      {
        data = Convert.FromBase64String(actualXmlString);
        return FromByteArray(data, protection);
      }
      catch (FormatException)
      {
        // Maybe this is a legacy str Secret -- just return the text entered as a string if it isn't prefixed with a protection.
        if (protection == SecretProtection.none && iPos == -1)
        {
          return FromString(xmlString);
        }
        
        throw;        
      }
      finally
      {
        // Make sure the data is protected in memory.
        if (iPos != -1)
        {
          Secret.Zeroize(actualXmlString);
        }
        Secret.Zeroize(data);
      }
    }

    /// <summary>
    /// Constructs a new SecureString object from the supplied string.
    /// </summary>
    /// <param name="toBeSecured">The string to protect</param>
    public static unsafe SecureString StringToSecureString(string toBeSecured)
    {
      if (string.IsNullOrEmpty(toBeSecured))
      {
        return new SecureString();
      }

      fixed(char* p = toBeSecured)
        return new SecureString(p,toBeSecured.Length);
    }

    public static Secret FromRandomBytes(int bytes)
    {
      byte[] data = new byte[bytes];
      CryptoFactory.Random.GetBytes(data);
      Secret returnSecret = FromByteArray(data, SecretProtection.none);
      Secret.Zeroize(data);
      return returnSecret;
    }

    private static bool getProtectedMemory()
    {
      try
      {
        // Is kernel memory protection disabled?
        string hklmSoftwareKey = CryptoFactory.IsMono || IntPtr.Size == 4 ? @"HKEY_LOCAL_MACHINE\Software" : @"HKEY_LOCAL_MACHINE\Software\Wow6432Node";
        var lKerneldisableVal = CryptoFactory.IsMono ? 0 : (int?)Registry.GetValue(hklmSoftwareKey + @"\Obrabex", "DPMem", 0) ?? 0;
        if (lKerneldisableVal != 0)
        {
          return false;
        }

        var data = new byte[64];
        ProtectedMemory.Protect(data, MemoryProtectionScope.SameProcess);

        //if there is no exception, it worked
        return true;
      }
      catch 
      {
        return false;
      }
    }

    public static bool IsProtectedMemorySupported
    {
      get { return s_isProtectedMemorySupported; }
    }

    /// <summary>
    /// Returns a copy of this secret which can be modified without affecting the original.
    /// </summary>
    public Secret Copy()
    {
      throwIfDisposed();
      return new Secret(this);
    }

    [Obsolete("Use ToArray instead")]
    public byte[] DataToArray()
    {
      return ToArray();
    }

    /// <summary>
    /// Copies the contents of the data to an array.
    /// </summary>
    public byte[] ToArray()
    {
      throwIfDisposed();

      if (_length == 0)
      {
        return new byte[0] { };        
      }
      var localArray = new byte[_length];
    
      if (_dataUnix != null)
      {
        Array.Copy(_dataUnix, localArray, _length);
      }
      else
      {
        MS.Copy(_dataWindows.DangerousGetHandle(), localArray, 0, _length);
      }
    
      return localArray;
    }

    /// <summary>
    /// Returns a new secret generated which is the SHA256 hashed version
    /// of the supplied secret user a given GUID as a salt.
    /// </summary>
    /// <param name="keyId">The GUID which is used as a salt</param>
    /// <param name="keyLength">The number of bytes to use from the SHA256 hash.
    /// This must be 32 or less.</param>
    public Secret DeriveKey(Guid keyId, int keyLength)
    {
      throwIfDisposed();

      if (keyLength > 32)
        throw new ArgumentOutOfRangeException("keyLength");

      if (IsProtected)
      {
        Secret derivedSecret;

        using (Secret unprotected = Copy())
        {
          unprotected.Unprotect();
          derivedSecret = unprotected.DeriveKey(keyId, keyLength);
        }

        return derivedSecret;
      }
      else
      {
        var sha = CryptoFactory.CreateSHA256();

        var salt = keyId.ToByteArray();
        var toBeHashed = new byte[salt.Length + Length];
        salt.CopyTo(toBeHashed, 0);
        for (int i = 0; i < Length; i++)
        {
          toBeHashed[salt.Length + i] = this[i];
        }

        var hashedBytes = sha.ComputeHash(toBeHashed);

        var retval = Secret.FromByteArray(hashedBytes, 0, keyLength, SecretProtection.none);
        Secret.Zeroize(toBeHashed);
        retval.Protect();

        return retval;
      }
    }

    /// <summary>
    /// Generates a SecureString object from this secret.
    /// </summary>
    public unsafe SecureString ToSecureString()
    {
      if (_length == 0)
      {
        return new SecureString();
      }
      else if (IsProtected)
      {
        SecureString str;

        using (Secret unprotected = new Secret(this).Unprotect())
        {
          str = unprotected.ToSecureString();
        }

        return str;
      }
      else
      {
        if (_dataUnix != null)
        {
          fixed (byte* ptr = _dataUnix)
          {  
            return new SecureString((char*)ptr, _length / sizeof(char));
          }
        }
        else
        {
          char* ptr = (char*)_dataWindows.DangerousGetHandle().ToPointer();
          return new SecureString(ptr, _length / sizeof(char));
        }
      }
    }
    /// <summary>
    /// Mark the secret as protected. Defaults to the 'process' protection level.
    /// </summary>
    public Secret Protect()
    {
      return Protect(SecretProtection.process, null);
    }
    /// <summary>
    /// Mark the secret as protected at the specifed protection level.
    /// </summary>
    /// <param name="protection">The protection level to apply.</param>
    public Secret Protect(SecretProtection protection)
    {
      return Protect(protection, null);
    }
    /// <summary>
    /// Mark the secret as protected at the specifed protection level.
    /// </summary>
    /// <param name="protection">The protection level to apply.</param>
    /// <param name="entropy">Optional entropy for the protection level. In the case of the Machine/User 
    /// protection level, this value cannot be specified.</param>    
    public unsafe Secret Protect(SecretProtection protection, Secret entropy)
    {
      if ((_protection == protection) || (protection == SecretProtection.none))
        return this;

      if ((_protection != SecretProtection.none))
      {
        if (protection != SecretProtection.aesEncrypt && protection != SecretProtection.aesKeyWrap)
        {
          Unprotect();
          return Protect(protection, entropy);
        }
      }

      if (this._length == 0)
        return this;

      switch (protection)
      {
        case SecretProtection.process:
        case SecretProtection.user:
        case SecretProtection.machine:
          {
            if (!IsProtectedMemorySupported)
            {
              for (int i = 0; i < _dataUnix.Length; i++)
              {
                _dataUnix[i] ^= (byte)(0xa5 + i);
                if (entropy != null && entropy.Length != 0)
                {
                  _dataUnix[i] ^= entropy[i % entropy.Length];
                }
              }
            }
            else if (CryptoFactory.IsMono)
            {
              MemoryProtectionScope scope = MemoryProtectionScope.CrossProcess;

              if (protection == SecretProtection.user)
              {
                scope = MemoryProtectionScope.SameLogon;
              }

              if (protection == SecretProtection.machine)
              {
                scope = MemoryProtectionScope.CrossProcess;
              }

              // Ideally we want a blocksize multiple... e.g. 16 or RTL_ENCRYPT_MEMORY_SIZE
              var dataWin = _dataWindows.DangerousGetHandle();
              var paddedLength = applyPad(dataWin, _length, NativeMethods.RTL_ENCRYPT_MEMORY_SIZE);
              var data = new byte[paddedLength];

              MS.Copy(dataWin, data, 0, paddedLength);
              _length = paddedLength;     // Mono won't necessarily allocate this guy with a size which is the same as the array length being encrypted. -- so store it here.
              ProtectedMemory.Protect(data, scope);
              MS.Copy(data, 0, dataWin, paddedLength);

              Zeroize(data);
            }
            else
            {
              if (entropy != null)
              {
                throw new ArgumentOutOfRangeException("entropy cannot be specified for this protection type.");
              }

              uint scope = 0;

              if (protection == SecretProtection.user)
              {
                scope = 2;
              }

              if (protection == SecretProtection.machine)
              {
                scope = 1;
              }

              var win32DataPtr = _dataWindows.DangerousGetHandle();
              var paddedLength = applyPad(win32DataPtr, _length, NativeMethods.RTL_ENCRYPT_MEMORY_SIZE);

              // Perform encryption -- No data movement required for encrypttion...
              int result = NativeMethods.RtlEncryptMemory(win32DataPtr, (uint)paddedLength, scope);

              if (result < 0)
              {
                throw new CryptographicException(NativeMethods.LsaNtStatusToWinError(result));
              }
              _length = paddedLength;     // Mono won't necessarily allocate this guy with a size which is the same as the array length being encrypted. -- so store it here.
            }
            break;
          }
        case SecretProtection.aesEncrypt:
        case SecretProtection.aesKeyWrap:
          {
            if (entropy == null)
            {
              throw new ArgumentNullException("entropy");
            }

            using (var aes = CryptoFactory.CreateAES())
            {
              try
              {
                using (var entropyCopy = entropy.Copy())
                {
                  if (_protection != SecretProtection.none)
                  {
                    // When switching protection types - -clear it all down...
                    Unprotect(null);
                  }

                  entropyCopy.Unprotect();
                  if (entropyCopy.Length != 16 && entropyCopy.Length != 24 && entropyCopy.Length != 32)
                  {
                    throw new ArgumentOutOfRangeException("entropy");
                  }

                  if (protection == SecretProtection.aesKeyWrap)
                  {
                    if (_length != 16 && _length != 24 && _length != 32)
                      throw new InvalidOperationException("Invalid secret length");
                  }
                  else
                  {
                    if (IsProtectedMemorySupported)
                    {
                      var d = _dataWindows.DangerousGetHandle();
                      _length = applyPad(d, _length, 8);
                    }
                    else
                    {
                      byte[] newData = new byte[_length + (8 - _length % 8)];
                      System.Buffer.BlockCopy(_dataUnix, 0, newData, 0, (int)_length);
                      _length = applyPad(newData, (int)_length, 8);
                      Zeroize(_dataUnix);
                      _dataUnix = newData;
                    }
                  }

                  byte[] entropyKeyData = null;
                  byte[] data = null;
                  byte[] wrappedResult = null;

                  try
                  {
                    data = ToArray();
                    this.clear();
                    entropyKeyData = entropyCopy.ToArray();
                    wrappedResult = AesKeyWrap.Wrap(aes, entropyKeyData, data);

                    fixed (void* ptr = wrappedResult)
                    {
                      init(ptr, wrappedResult.Length, protection);
                    }
                  }
                  finally
                  {
                    Zeroize(entropyKeyData);
                    Zeroize(data);
                    Zeroize(wrappedResult);
                  }
                }
              }
              finally
              {
                aes.Clear();
              }
            }

            break;
          }


        case SecretProtection.userPersistent:
        case SecretProtection.machinePersistent:
          if (protection == SecretProtection.machinePersistent && entropy == null)
          {
            // Use a static entropy such that even in persisted machine scope data it won't be 'automagically' unprotectible with MS ProtectedData
            entropy = Secret.FromByteArray(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, SecretProtection.none);
          }

          if (!IsProtectedMemorySupported)
          {
            if (_protection != SecretProtection.none)
            {
              // It's probably reasonable to decrypt, if switching protection levels..
              // Note that if the protection levels are switched, this might lead to mixtures of encrytpion. 
              Unprotect(null);
            }
            for (int i = 0; i < _dataUnix.Length; i++)
            {
              _dataUnix[i] ^= (byte)(0xa5 + i);
              if (entropy != null && entropy.Length != 0)
              {
                _dataUnix[i] ^= entropy[i % entropy.Length];
              }
            }
          }
          else
          {
            if (CryptoFactory.IsMono)
            {
              // Mono has the data persistence thing eluded, even though the ProtectedData Class maybe reported as implemented...
              DataProtectionScope scope = protection == SecretProtection.machinePersistent ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

              if (_protection != SecretProtection.none)
              {
                // It's probably reasonable to decrypt, if switching protection levels..
                // Note that if the protection levels are switched, this might lead to mixtures of encrytpion. 
                Unprotect(null);
              }

              var length = _length;
              byte[] ary;

              if (IsProtectedMemorySupported)
              {
                var ptr = _dataWindows.DangerousGetHandle();
                length = applyPad(ptr, _length, NativeMethods.RTL_ENCRYPT_MEMORY_SIZE);

                ary = new byte[length];
                MS.Copy(ptr, ary, 0, length);
              }
              else
              {
                ary = new byte[_length];
                Buffer.BlockCopy(_dataUnix, 0, ary, 0, this._length);
              }

              using (Secret entropyCopy = entropy == null ? null : entropy.Copy().Unprotect())
              {
                var entropyData = entropyCopy == null ? null : entropyCopy.ToArray();
                try
                {
                  var protectedData = ProtectedData.Protect(ary, entropyData, scope);
                  clear();

                  fixed (void* b = protectedData)
                  {
                    this.init(b, protectedData.Length, protection);
                    Zeroize(b, protectedData.Length);
                  }
                  break;
                }
                finally
                {
                  if (entropyData != null)
                  {
                    Zeroize(entropyData);
                  }
                }
              }
            }          

            var promptstruct = new NativeMethods.CRYPTPROTECT_PROMPTSTRUCT();
            initPromptstruct(ref promptstruct);

            int nDPType;

            if (protection == SecretProtection.machinePersistent)
            {
              nDPType = NativeMethods.CRYPTPROTECT_LOCAL_MACHINE + NativeMethods.CRYPTPROTECT_UI_FORBIDDEN;
            }
            else
            {
              nDPType = NativeMethods.CRYPTPROTECT_UI_FORBIDDEN;
            }

            var dataout = new NativeMethods.DATA_BLOB();

            var entropyPlain = new NativeMethods.DATA_BLOB();
            using (var entropyCopy = entropy == null ? null : entropy.Copy().Unprotect())
            {
              if (entropyCopy != null && !entropyCopy.IsEmpty)
              {
                entropyPlain = new NativeMethods.DATA_BLOB
                {
                  cbData = entropyCopy._length,
                  pbData = entropyCopy._dataWindows.DangerousGetHandle()
                };
              }

              if (_protection != SecretProtection.none)
              {
                // It's probably reasonable to decrypt, if switching protection levels..
                // Note that if the protection levels are switched, this might lead to mixtures of encrytpion. 
                Unprotect(null);
              }

              var pt = _dataWindows.DangerousGetHandle();
              var datain = new NativeMethods.DATA_BLOB() { cbData = _length, pbData = pt };

              if (!NativeMethods.CryptProtectData(
                ref datain,
                "",
                ref entropyPlain,
                IntPtr.Zero,
                ref promptstruct,
                nDPType,
                ref dataout))
                MS.ThrowExceptionForHR(MS.GetHRForLastWin32Error());

              clear();
            }

            init(dataout.pbData.ToPointer(), dataout.cbData, protection);

            Zeroize(dataout.pbData, dataout.cbData);
            MS.FreeHGlobal(dataout.pbData);
          }

          break;
        default:
          throw new NotImplementedException();
      }

      _protection = protection;

      return this;
    }

    /// <summary>
    /// Generates a string containing information about the specific secret.
    /// </summary>
    public override string ToString()
    {
      string wrapString = string.Empty;
      return String.Format("Secret(Length:{0}, Protection: {1}{2})", _length, _protection.ToString(), wrapString);
    }

    /// <summary>
    /// Removes any protection applied to the secret.
    /// </summary>
    public Secret Unprotect()
    {
      return Unprotect(null);
    }

    /// <summary>
    /// Removes any protection applied to the secret. Entropy is required if it was supplied when the entryption occurred. 
    /// </summary>    
    /// <param name="entropy">Optional entropy if used when applying the protection.</param>    
    public unsafe Secret Unprotect(Secret entropy)
    {
      if (_protection == SecretProtection.none)
      {
        return this;
      }

      var protectionLevel = this._protection;

      switch (protectionLevel)
      {
        case SecretProtection.process:
        case SecretProtection.user:
        case SecretProtection.machine:
        {
          if (!IsProtectedMemorySupported)
          {
            for (int i = 0; i < _dataUnix.Length; i++)
            {
              _dataUnix[i] ^= (byte)(0xa5 + i);
              if (entropy != null && entropy.Length != 0)
              {
                _dataUnix[i] ^= entropy[i % entropy.Length];
              }
            }
          }
          else if (CryptoFactory.IsMono)
          {
            MemoryProtectionScope scope = MemoryProtectionScope.CrossProcess;

            if (_protection == SecretProtection.user)
            {
              scope = MemoryProtectionScope.SameLogon;
            }

            if (_protection == SecretProtection.machine)
            {
              scope = MemoryProtectionScope.CrossProcess;
            }

            var data = ToArray();
            try
            {
              ProtectedMemory.Unprotect(data, scope);

              var dataWin = _dataWindows.DangerousGetHandle();
              MS.Copy(data, 0, dataWin, data.Length);
              _length = adjustedLengthFromPad(dataWin, data.Length,
                NativeMethods.RTL_ENCRYPT_MEMORY_SIZE);
            }
              catch
            {
              this.clear();
              throw;
            }
            finally
            {
              Zeroize(data);
            }
          }
          else
          {
            uint scope = 0;

            if (_protection == SecretProtection.user)
            {
              scope = 2;
            }

            if (_protection == SecretProtection.machine)
            {
              scope = 1;
            }

            // Do the decryption...
            var data = _dataWindows.DangerousGetHandle();
            int result = NativeMethods.RtlDecryptMemory(data, (uint)_length, scope);
            if (result < 0)
            {
              throw new CryptographicException(NativeMethods.LsaNtStatusToWinError(result));
            }
            try
            {
              _length = adjustedLengthFromPad(data, _length, NativeMethods.RTL_ENCRYPT_MEMORY_SIZE);
            }
            catch 
            {
              // If we encounter an invalid padding - yet we did successfullly decrypt it...
              // ensure nothing is hanging around in the buffer...
              clear();
              throw;
            }
          }
          break;
        }

        case SecretProtection.aesEncrypt:
        case SecretProtection.aesKeyWrap:
        {
          if (entropy == null)
          {
            throw new ArgumentNullException("entropy");
          }

          byte[] entropyKeyData = null;
          byte[] data = null;

          using (var aes = CryptoFactory.CreateAES())
          {
            try
            {
              using (var entropyCopy = entropy.Copy())
              {
                entropyCopy.Unprotect();

                if (entropyCopy.Length != 16 && entropyCopy.Length != 24 && entropyCopy.Length != 32)
                {
                  throw new ArgumentOutOfRangeException("entropy");
                }

                entropyKeyData = entropyCopy.ToArray();

                if (_protection == SecretProtection.aesKeyWrap && (_length != 24 && _length != 32 && _length != 40))
                {
                  throw new InvalidOperationException("Invalid secret length");
                }

                data = ToArray();

                byte[] unwrappedResult = null;
                var doAescheck = (_protection == SecretProtection.aesEncrypt);

                try
                {
                  unwrappedResult = AesKeyWrap.Unwrap(aes, entropyKeyData, data);
                  fixed (byte* rawUnwrappedBytes = unwrappedResult)
                  {
                    init(rawUnwrappedBytes, unwrappedResult.Length, SecretProtection.none);
                  }
                }
                finally
                {
                  Zeroize(unwrappedResult);
                }

                if (doAescheck)
                {
                  try
                  {
                    if (IsProtectedMemorySupported)
                    {
                      var dataWin = _dataWindows.DangerousGetHandle();
                      _length = adjustedLengthFromPad(dataWin, _length, 8);
                    }
                    else
                    {
                      this._length = adjustedLengthFromPad(_dataUnix, (int)_length, 8);
                    }
                  }
                  catch (Exception)
                  {
                    this.clear();
                    throw;
                  }
                }
              }
            }
            finally
            {
              aes.Clear();
              Zeroize(entropyKeyData);
              Zeroize(data);
            }
          }
          
          break;
        }

        case SecretProtection.userPersistent:
        case SecretProtection.machinePersistent:
          if (_protection == SecretProtection.machinePersistent && entropy == null)
          {
            // Use a static entropy such that even in persisted machine scope data it won't be 'automagically' unprotectible with MS ProtectedData
            entropy = Secret.FromByteArray(new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }, SecretProtection.none);
          }

          if (!IsProtectedMemorySupported)
          {
            for (int i = 0; i < _dataUnix.Length; i++)
            {
              _dataUnix[i] ^= (byte)(0xa5 + i);
              if (entropy != null && entropy.Length != 0)
              {
                _dataUnix[i] ^= entropy[i % entropy.Length];
              }
            }
          }
          else
          {
            if (CryptoFactory.IsMono)
            {
              DataProtectionScope scope = _protection == SecretProtection.machinePersistent ? DataProtectionScope.LocalMachine : DataProtectionScope.CurrentUser;

              using (Secret entropyCopy = entropy == null ? null : entropy.Copy().Unprotect())
              {
                byte[] data = ToArray();

                var entropyData = entropyCopy == null ? null : entropyCopy.ToArray();
                byte[] result = null;
                
                try
                {
                  result = ProtectedData.Unprotect(data, entropyData, scope);
                  clear();

                  fixed (byte* a = result)
                  {
                    init(a, result.Length, SecretProtection.none);
                  }
                }
                finally
                {
                  Zeroize(entropyData);
                  Zeroize(data);
                  Zeroize(result);
                }
                
                break;
              }
            }

            var promptstruct = new NativeMethods.CRYPTPROTECT_PROMPTSTRUCT();
            initPromptstruct(ref promptstruct);

            int nDPType;

            if (_protection == SecretProtection.machinePersistent)
            {
              nDPType = NativeMethods.CRYPTPROTECT_LOCAL_MACHINE + NativeMethods.CRYPTPROTECT_UI_FORBIDDEN;
            }
            else
            {
              nDPType = NativeMethods.CRYPTPROTECT_UI_FORBIDDEN;
            }

            var datain = new NativeMethods.DATA_BLOB { cbData = _length, pbData = _dataWindows.DangerousGetHandle() };
            var dataout = new NativeMethods.DATA_BLOB();

            var entropyPlain = new NativeMethods.DATA_BLOB();
            using (var entropyCopy = entropy == null ? null : entropy.Copy().Unprotect())
            {
              if (entropyCopy != null && !entropyCopy.IsEmpty)
              {
                entropyPlain = new NativeMethods.DATA_BLOB
                {
                  cbData = entropyCopy._length,
                  pbData = entropyCopy._dataWindows.DangerousGetHandle()
                };
              }

              if (!NativeMethods.CryptUnprotectData(
                ref datain,
                IntPtr.Zero,
                ref entropyPlain,
                IntPtr.Zero,
                ref promptstruct,
                nDPType,
                ref dataout))
                MS.ThrowExceptionForHR(MS.GetHRForLastWin32Error());
            }
            clear();

            init(dataout.pbData, dataout.cbData, SecretProtection.none);

            // Clear the ram holding the plaintext result.
            Zeroize(dataout.pbData, dataout.cbData);
            MS.FreeHGlobal(dataout.pbData);
          }

          break;
        default:
          throw new NotImplementedException();
      }

      _protection = SecretProtection.none;

      return this;
    }
    /// <summary>
    /// Access an element in the secret data.
    /// </summary>
    public unsafe byte this[int index]
    {
      get
      {
        throwIfDisposed();

        if (index < 0 || index >= _length)
        {
          throw new ArgumentOutOfRangeException("index");
        }

        if (_dataUnix != null)
        {
          return _dataUnix[index];
        }
        else
        {
          return ((byte*)_dataWindows.DangerousGetHandle().ToPointer())[index];
        }
      }

      set
      {
        throwIfDisposed();

        if (index < 0 || index >= _length)
        {
          throw new ArgumentOutOfRangeException("index");
        }

        if (_dataUnix != null)
        {
          _dataUnix[index] = value;
        }
        else
        {
          ((byte*)_dataWindows.DangerousGetHandle().ToPointer())[index] = value;
        }
      }
    }
    /// <summary>
    /// Returns a boolean which indicates if this Secret is protected
    /// using any protection.
    /// </summary>
    public bool IsProtected
    {
      get
      {
        throwIfDisposed();
        return (_protection != SecretProtection.none);
      }
    }
    /// <summary>
    /// Returns a boolean which indicates if this Secret is empty.
    /// </summary>
    public bool IsEmpty
    {
      get
      {
        throwIfDisposed();
        return (_length == 0);
      }
    }

    /// <summary>
    /// The length of the secret data in bytes.
    /// </summary>
    public int Length
    {
      get
      {
        throwIfDisposed();
        return _length;
      }
    }

    public SecretProtection Protection
    {
      get 
      {
        throwIfDisposed();
        return _protection; 
      }
    }

    /// <summary>
    /// An equality comparison of two secret objects.
    /// </summary>
    public static bool operator ==(Secret block1, Secret block2)
    {
      bool block1IsNull = (object)block1 == null;
      bool block2IsNull = (object)block2 == null;

      if (block1IsNull && block2IsNull)
      {
        return true;
      }

      return (!block1IsNull && !block2IsNull && block1.Equals(block2));
    }

    /// <summary>
    /// An inequality comparison of two secret objects.
    /// </summary>
    public static bool operator !=(Secret block1, Secret block2)
    {
      return (block1 == block2) == false;
    }
    /// <summary>
    /// An equality comparison of this secret with another object.
    /// </summary>
    public override unsafe bool Equals(object obj)
    {
      var otherSecret = obj as Secret;

      throwIfDisposed();
      if ((object)otherSecret != null)
      {
        otherSecret.throwIfDisposed();
      }

      if (otherSecret != null && otherSecret._length == this._length && otherSecret._protection == this._protection)
      {
        if (_length == 0)
          return true;

        if (_dataUnix != null)
        {
          fixed (byte* p = _dataUnix)
          {
            fixed (byte* op = otherSecret._dataUnix)
            {
              return Memory.memequal(p, op, _length);
            }
          }
        }
        else
        {
          return Memory.memequal(_dataWindows.DangerousGetHandle().ToPointer(), otherSecret._dataWindows.DangerousGetHandle().ToPointer(), _length);
        }
      }
      return false;
    }

    /// <summary>
    /// A hashing algorithm suited for use across diffrent protection scopes to generate a consistent checksum. Note - will
    /// result in random hash codes for user/machine scope Secrets, but persisted Secrets will produce machine consistent results.
    /// </summary>
    public int GetStableHashCode()
    {
      if (_length != 0 && _protection != SecretProtection.none)
      {
        using (var copy = Copy().Unprotect())
        {
          return copy.GetStableHashCode();
        }
      }
      else
      {
        return GetHashCode();
      }
    }

    /// <summary>
    /// Generates a 32 bit hash of a secret using the djb2 algorithm, and salted by the length of the secret.
    /// Note that this only reads the first 100 chars so performance should not be a problem with this call,
    /// even with very large Secrets.
    /// </summary>
    public override unsafe int GetHashCode()
    {
      var hash = 5381ul;

      if (_length != 0)
      {
        var nReadCount = Math.Min(_length, 100);
        if (_dataUnix != null)
        {
          for (int i = 0; i < nReadCount; i++)
          {
            hash += (hash << 5) + hash + _dataUnix[i];
          }
        }
        else
        {
          var ptr = (byte*)_dataWindows.DangerousGetHandle().ToPointer();
          for (int i = 0; i < nReadCount; i++)
          {
            hash += (hash << 5) + hash + *ptr++;
          }
        }
      }

      return (int)hash;
    }

    #region Disposable operations
    ~Secret()
    {
      this.Dispose(false);
    }

    public void Dispose()
    {
      this.Dispose(true);
      GC.SuppressFinalize(this);
    }

    private void throwIfDisposed()
    {
      if (_disposed)
      {
        throw new ObjectDisposedException(this.GetType().ToString());
      }
    }

    private void Dispose(bool disposing)
    {
      if (_disposed)
      {
        return;
      }
      this.clear();

      _disposed = true;
    }
    #endregion

    public Secret()
    {
    }

    public unsafe Secret(int length) : this()
    {
      this.init((void*)null, length, SecretProtection.none);
    }

    public Secret(Secret otherSecret)
      : this()
    {
      if (otherSecret != null && otherSecret._length > 0)
      {
        if (otherSecret._dataWindows != null)
          this.init(otherSecret._dataWindows.DangerousGetHandle(), otherSecret._length, otherSecret._protection);
        else
          this.init(otherSecret._dataUnix, otherSecret._length, otherSecret._protection);

        _length = otherSecret._length;
      }
    }

    internal unsafe Secret(byte* data, int length, SecretProtection protection) : this()
    {
      this.init(data, length, protection);
    }

    public unsafe Secret(SecureString s)
      : this()
    {
      if (s != null && s.Length > 0)
      {
        if (!CryptoFactory.IsWindows)
        {
          throw new NotImplementedException();
        }

        IntPtr sPtr = Marshal.SecureStringToGlobalAllocUnicode(s);
        init(sPtr, s.Length * sizeof(char), SecretProtection.none);
        Protect();

        Marshal.ZeroFreeGlobalAllocUnicode(sPtr);
      }
    }

    public static void Zeroize(byte[] data)
    {
      Memory.memzero(data);
    }

    public static void Zeroize(IntPtr dest, int len)
    {
      Memory.memzero(dest, len);
    }

    public static unsafe void Zeroize(void* dest, int len)
    {
      Memory.memzero(dest, len);
    }

    public static unsafe void Zeroize(string str)
    {
      if (!string.IsNullOrEmpty(str) && string.IsInterned(str) == null)
      {
        fixed (char* ptr = str)
        {
          Secret.Zeroize(ptr, str.Length * 2);
        }
      }
    }

    private static int allocLength(int length)
    {
      if ((length % NativeMethods.RTL_ENCRYPT_MEMORY_SIZE) == 0)
      {
        return (length + NativeMethods.RTL_ENCRYPT_MEMORY_SIZE);
      }
      else
      {
        return (((length + NativeMethods.RTL_ENCRYPT_MEMORY_SIZE - 1) / NativeMethods.RTL_ENCRYPT_MEMORY_SIZE) * NativeMethods.RTL_ENCRYPT_MEMORY_SIZE);
      }
    }

    private static void initPromptstruct(ref NativeMethods.CRYPTPROTECT_PROMPTSTRUCT ps)
    {
      ps.cbSize = Marshal.SizeOf(typeof(NativeMethods.CRYPTPROTECT_PROMPTSTRUCT));
      ps.dwPromptFlags = 0;
      ps.hwndApp = System.IntPtr.Zero;
      ps.szPrompt = null;
    }

    private unsafe void clear()
    {
      if (_length != 0)
      {
        if (_dataUnix != null)
        {
          fixed (byte* ptr = _dataUnix)
          {
            Secret.Zeroize(ptr, _length);
          }
        }
        else if (_dataWindows != null)
        {
          _dataWindows.Dispose();
          _dataWindows = new ZeroizingMemoryHandle(System.IntPtr.Zero, true);
        }
        _length = 0;
      }
    }

    private unsafe void init(void* data, int len, SecretProtection protection)
    {
      // Note does not change the protection status...

      if (CryptoFactory.IsWindows && IsProtectedMemorySupported)
      {
        var prelen = allocLength(len);
        const int sanitydemarcationlength = 0;
        _dataWindows = new ZeroizingMemoryHandle(MS.AllocHGlobal(prelen + sanitydemarcationlength), true);
        if (_dataWindows.IsInvalid)
          throw new OutOfMemoryException();

        Secret.Zeroize(_dataWindows.DangerousGetHandle(), prelen);

        if (data != null)
          Memory.memcpy(_dataWindows.DangerousGetHandle().ToPointer(), data, len);
      }
      else
      {
        _dataUnix = new byte[len];

        if (data != null)
        {
          fixed (byte* ptr = _dataUnix)
          {
            Memory.memcpy(ptr, data, len);
          }
        }
      }

      _length = len;
      _protection = protection;
    }

    private unsafe void init(byte[] data, int len, SecretProtection protection)
    {
      fixed (void* ptr = data)
      {
        init(ptr, len, protection);
      }
    }

    private unsafe void init(IntPtr data, int len, SecretProtection protection)
    {
      init(data.ToPointer(), len, protection);
    }

    private static unsafe int applyPad(IntPtr dataIn, int length, int blockSize)
    {
      byte* dataPtr = ((byte*)dataIn.ToPointer()) + length;

      byte padding = (byte)(blockSize - (length % blockSize));

      for (int i = 0; i < padding; i++)
      {
        dataPtr[i] = padding;
      }
      return (length + padding);
    }

    private static unsafe int applyPad(byte[] dataIn, int length, int blockSize)
    {
      fixed (byte* dataInPtr = dataIn)
      {
        byte* dataPtr = dataInPtr + length;

        byte padding = (byte)(blockSize - (length % blockSize));

        for (int i = 0; i < padding; i++)
        {
          dataPtr[i] = padding;
        }

        return (length + padding);
      }
    }

    private static unsafe int adjustedLengthFromPad(byte[] _data, int _length, int blockSize)
    {
      fixed (byte* dataPtr = _data)
      {
        if ((_length % blockSize) == 0 && (_length >= blockSize))
        {
          var padPtr = dataPtr + _length - blockSize;
          byte padding = padPtr[blockSize - 1];
          if (padding <= blockSize)
          {
            bool paddingValidated = true;
            for (int i = 0; i < padding; i++)
            {
              if (padPtr[blockSize - 1 - i] != padding)
              {
                paddingValidated = false;
              }
            }
            if (paddingValidated)
            {
              return (_length - padding);
            }
          }
        }
      }

      ThrowBadDataException();
      return -1;
    }

    private static unsafe int adjustedLengthFromPad(IntPtr _data, int _length, int blockSize)
    {
      var dataPtr = (byte*) _data.ToPointer();

      if ((_length % blockSize) == 0 && (_length >= blockSize))
      {
        var padPtr = dataPtr + _length - blockSize;
        byte padding = padPtr[blockSize - 1];
        if (padding <= blockSize)
        {
          bool paddingValidated = true;
          for (int i = 0; i < padding; i++)
          {
            if (padPtr[blockSize - 1 - i] != padding)
            {
              paddingValidated = false;
            }
          }
          if (paddingValidated)
          {
            return (_length - padding);
          }
        }
      }

      ThrowBadDataException();
      return -1;
    }

    internal static void ThrowBadDataException()
    {
      throw new CryptographicException(NativeMethods.NTE_BAD_DATA);
    }

    public static bool IsNullOrEmpty(Secret secret)
    {
      if (secret == null)
        return true;

      return secret.IsEmpty;
    }
  }
}
