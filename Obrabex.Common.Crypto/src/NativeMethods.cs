/*
 * Declares P/Invoke signatures and interop structs for Windows CNG (bcrypt), SSPI (secur32),
 * DPAPI, in-process memory protection and raw memory helpers, with the flags they take. The
 * imports marked PreserveSig = false turn a failing HRESULT into an exception. The rest return an
 * NTSTATUS, a BOOL, a size or nothing, and their callers must check that result themselves.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using Microsoft.Win32.SafeHandles;

namespace Obrabex.Common.Crypto
{
    internal class NativeMethods
    {
        /// <summary>
        /// Layout of each entry in the list that BCryptEnumAlgorithms returns; pszName is marshaled
        /// as a pointer to a UTF-16 string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct BCRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszName;

            public uint dwClass;

            public uint dwFlags;
        }

        /// <summary>
        /// DPAPI requires cbSize to hold the marshaled size of this struct before it is passed.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
		internal struct CRYPTPROTECT_PROMPTSTRUCT
		{
			public int cbSize;
			public int dwPromptFlags;
			public IntPtr hwndApp;
			public string szPrompt;
		}

        /// <summary>
        /// rgpszFunctions points to an array of cFunctions string pointers; a struct's default
        /// layout is sequential.
        /// </summary>
        internal struct CRYPT_CONTEXT_FUNCTIONS
        {
            public uint cFunctions;

            public IntPtr rgpszFunctions;
        }

        /// <summary>
        /// For output blobs, DPAPI allocates pbData, and the caller frees it with LocalFree.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct DATA_BLOB
        {
            public int cbData;
            public IntPtr pbData;
        }

        /// <summary>
        /// Two pointer-sized halves of an SSPI handle, packed without padding.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct SSPIHandle
        {
            public IntPtr HandleHi;
            public IntPtr HandleLo;
        }

        /// <summary>
        /// Marshaled by value, so the field order and the 64-char inline strings must match the
        /// native struct exactly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SecPkgContext_CipherInfo
        {
            public uint dwVersion;
            public uint dwProtocol;
            public uint dwCipherSuite;
            public uint dwBaseCipherSuite;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szCipherSuite;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szCipher;
            public uint dwCipherLen;
            public uint dwCipherBlockLen;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szHash;
            public uint dwHashLen;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szExchange;
            public uint dwMinExchangeLen;
            public uint dwMaxExchangeLen;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
            public string szCertificate;
            public uint dwKeyType;
        }

        private const string BCrypt = "bcrypt.dll";

        internal const int BCRYPT_ALG_HANDLE_HMAC_FLAG = 8;

        /// <summary>
        /// The HRESULT is kept as a signed int through unchecked, so it compares directly with
        /// HResult values.
        /// </summary>
        internal const int NTE_BAD_DATA = unchecked((int)0x80090005);

        /// <summary>
        /// The list returned in ppAlgList is freed with BCryptFreeBuffer.
        /// </summary>
        [DllImport("BCrypt.dll", PreserveSig = false)]
        public static extern void BCryptEnumAlgorithms(
            [In] uint dwAlgOperations,
            [Out] out uint pAlgCount,
            [In][Out] ref IntPtr ppAlgList,
            [In] uint dwFlags);

        [DllImport("BCrypt.dll")]
        public static extern void BCryptFreeBuffer(
            [In] IntPtr pvBuffer);

        /// <summary>
        /// Passing a zero ppBuffer lets the function allocate the buffer, which is then freed with
        /// BCryptFreeBuffer.
        /// </summary>
        [DllImport("BCrypt.dll", PreserveSig = false)]
        public static extern void BCryptEnumContextFunctions(
            [In] uint dwTable,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszContext,
            [In] uint dwInterface,
            ref uint pcbBuffer,
            ref IntPtr ppBuffer);

        [DllImport("BCrypt.dll", PreserveSig = false)]
        public static extern void BCryptAddContextFunction(
            [In] uint dwTable,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszContext,
            [In] uint dwInterface,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszFunction,
            [In] uint dwPosition);

        [DllImport("Bcrypt.dll", EntryPoint = "BCryptRemoveContextFunction", PreserveSig = false)]
        public static extern void BCryptRemoveContextFunction(
            [In] uint dwTable,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszContext,
            [In] uint dwInterface,
            [In][MarshalAs(UnmanagedType.LPWStr)] string pszFunction);

        [DllImport("secur32.dll", CharSet = CharSet.Auto)]
        public static extern int WrapperControl(
            [In] int command);

        [DllImport("secur32.dll", PreserveSig = false)]
        public static extern void QueryContextAttributes(
            [In] ref SSPIHandle phCredential,
            [In] int ulAttribute,
            ref SecPkgContext_CipherInfo pBuffer);

        /// <summary>
        /// Returns an NTSTATUS, 0 on success. hPrf must be an HMAC provider opened with
        /// BCRYPT_ALG_HANDLE_HMAC_FLAG, and cIterations is 64-bit.
        /// </summary>
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptDeriveKeyPBKDF2(
             SafeBCryptAlgorithmHandle hPrf,
             byte[] pbPassword,
             int cbPassword,
             byte[] pbSalt,
             int cbSalt,
             long cIterations,
             [Out] byte[] derivedKey,
             int cbDerivedKey,
             int dwFlags);

        /// <summary>
        /// SafeBCryptAlgorithmHandle.ReleaseHandle calls this and treats 0 as success.
        /// </summary>
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        public static extern int BCryptCloseAlgorithmProvider(
             IntPtr hAlgorithm,
             [MarshalAs(UnmanagedType.I4)] int flags);

        /// <summary>
        /// The out SafeBCryptAlgorithmHandle takes ownership of the handle, so releasing it closes
        /// the provider.
        /// </summary>
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern int BCryptOpenAlgorithmProvider(
             out SafeBCryptAlgorithmHandle phAlgorithm,
             string pszAlgId,
             string pszImplementation,
             int dwFlags);

        /// <summary>
        /// cbData must be a multiple of the 16-byte protect-memory block size. A false return
        /// leaves the reason in the last Win32 error.
        /// </summary>
        [DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [SuppressUnmanagedCodeSecurity]
		internal static extern bool CryptProtectMemory(
			[In][Out] byte[] pData,
			uint cbData,
			uint dwFlags);

		[DllImport("crypt32.dll", CharSet = CharSet.Auto, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        [SuppressUnmanagedCodeSecurity]
		internal static extern bool CryptUnprotectMemory(
			[In][Out] byte[] pData,
			uint cbData,
			uint dwFlags);

        /// <summary>
        /// Exported as SystemFunction041; it returns an NTSTATUS that LsaNtStatusToWinError turns
        /// into a Win32 error code.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "SystemFunction041", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern int RtlDecryptMemory(
			[In][Out] IntPtr pDataIn,
            [In] uint cbDataIn,
            [In] uint dwFlags);
            
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
		[DllImport("advapi32.dll", EntryPoint = "SystemFunction040", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int RtlEncryptMemory(
			[In][Out] IntPtr pDataIn,
			[In] uint cbDataIn,
            [In] uint dwFlags);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int LsaNtStatusToWinError(
			[In] int status);

        /// <summary>
        /// Gives ZeroizingMemoryHandle the byte count of the block it wipes before freeing it.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [DllImport("kernel32", SetLastError = true)]
        internal static extern UIntPtr GlobalSize(
            [In] IntPtr handle);

        /// <summary>
        /// Read once at type initialization: 16 under Mono and 8 otherwise. Buffers passed to
        /// RtlEncryptMemory and RtlDecryptMemory are sized in multiples of this.
        /// </summary>
        internal static int RTL_ENCRYPT_MEMORY_SIZE = CryptoFactory.IsMono ? 16 : 8;

        /// <summary>
        /// NONE lets only the same process decrypt, CROSS_PROCESS lets any process decrypt, and
        /// SAME_LOGON lets the same logon session decrypt.
        /// </summary>
        internal const uint RTL_ENCRYPT_OPTION_NONE = 0;
		internal const uint RTL_ENCRYPT_OPTION_CROSS_PROCESS = 1;
		internal const uint RTL_ENCRYPT_OPTION_SAME_LOGON = 2;

		/// <summary>
		/// UI_FORBIDDEN makes the call fail instead of prompting; LOCAL_MACHINE ties the data to
		/// the machine rather than to the user.
		/// </summary>
		internal const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;
		internal const int CRYPTPROTECT_LOCAL_MACHINE = 0x4;

		[DllImport("Crypt32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		    internal static extern bool CryptProtectData(
			    ref DATA_BLOB pDataIn,
			    string szDataDescr,
			    ref DATA_BLOB pOptionalEntropy,
			    IntPtr pvReserved,
			    ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct,
			    int dwFlags,
			    ref DATA_BLOB pDataOut);

	    [DllImport("Crypt32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		    internal static extern bool CryptUnprotectData(
			    ref DATA_BLOB pDataIn,
			    IntPtr szDataDescr,
			    ref DATA_BLOB pOptionalEntropy,
			    IntPtr pvReserved,
			    ref CRYPTPROTECT_PROMPTSTRUCT pPromptStruct,
			    int dwFlags,
			    ref DATA_BLOB pDataOut);

        /// <summary>
        /// Bound to RtlZeroMemory; ZeroizingMemoryHandle uses it to wipe a block before freeing it.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [DllImport("kernel32", EntryPoint = "RtlZeroMemory", SetLastError = true)]
        internal static extern void ZeroMemory(
            [In] IntPtr handle,
            [In] uint length);
    }
}
