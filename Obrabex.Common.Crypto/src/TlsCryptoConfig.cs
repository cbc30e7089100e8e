/*
 * Configures Windows Schannel in two ways: it writes protocol on/off flags into the registry under
 * SCHANNEL\Protocols, and it manages the ordered list of cipher suites registered with the "SSL"
 * context through the bcrypt context-function calls. ApplyPreset drives both. It first calls
 * EnableProtocols, which reads the client and server state of each known protocol and writes only
 * the ones that differ. It then filters and orders the suites named in the registry with
 * SortAndFilterSuites and passes them to EnableCryptoSuites, which replaces the enabled list only
 * if it differs. Separately, it reads the negotiated suite of a live SslStream through private
 * fields and maps SecurityProtocolType flags to SslProtocols.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.Security;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Principal;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace Obrabex.Common.Crypto
{
	/// <summary>
    /// Class to manage TLS cipher suites on a system level
    /// </summary>
    public static class TlsCryptoConfig
    {
		/// <summary>
		/// Each preset has an Include and an Exclude string of ';'-separated patterns used by
		/// SortAndFilterSuites, where '*' becomes the lazy regex ".*?". Patterns are unanchored, so
		/// "TLS_DHE_" excludes any name containing it, while "_SHA$" in the Secure set only
		/// excludes names ending in "_SHA". The order of Include patterns decides which group of
		/// suites comes first.
		/// </summary>
		public const string NormalPreset           = "Normal";
		public const string NormalPresetInclude    = "TLS_ECDHE_RSA_*;TLS_ECDHE_*;TLS_AES_*;*";
		public const string NormalPresetExclude    = "TLS_DHE_;_3DES;_DES;_MD5;_RC2;_RC4;_NULL;_EXPORT";
		public const string SecurePreset           = "Secure";
		public const string SecurePresetInclude    = "TLS_ECDHE_RSA_*;TLS_ECDHE_*;TLS_AES_*;*";
		public const string SecurePresetExclude    = "TLS_DHE_;_3DES;_DES;_MD5;_RC4;_RC2;_NULL;_EXPORT;_SHA$";
		public const string Tls12Preset            = "TLS1.2";
		public const string Tls12PresetInclude     = "TLS_ECDHE_*SHA256;TLS_ECDHE_*SHA384;TLS_ECDHE_*SHA512*;TLS_AES_*_GCM_SHA*;TLS_PSK_*SHA256;TLS_PSK_*SHA384;TLS_PSK_*SHA512*";
		public const string Tls12PresetExclude     = "TLS_DHE_;_3DES;_DES;_MD5;_RC4;_RC2;_NULL;_EXPORT";

		/// <summary>
		/// True for NT-family Windows with a major version of 6 or higher; the other methods do not
		/// consult it.
		/// </summary>
		public static bool IsBCryptAvailable
		{
			get
			{
				return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6;
			}
		}

		private const int STATUS_NOT_FOUND = -1073741275;
        private enum Secure32Command
        {
            Disable = 0,
            Enable = 1,
            GetStatus = 2,
            Refresh = 3,
            DebugOn = 4,
            DebugOff = 5
        }

        /// <summary>
        /// Values repeat between the bcrypt and ncrypt groups (both hash interfaces are 2), which
        /// C# enums allow. Only NCRYPT_SCHANNEL_INTERFACE is used here.
        /// </summary>
        private enum InterfaceId
        {
            // These are defined in bcrypt.h
            BCRYPT_CIPHER_INTERFACE = 1,
            BCRYPT_HASH_INTERFACE = 2,
            BCRYPT_ASYMMETRIC_ENCRYPTION_INTERFACE = 3,
            BCRYPT_SECRET_AGREEMENT_INTERFACE = 4,
            BCRYPT_SIGNATURE_INTERFACE = 5,
            BCRYPT_RNG_INTERFACE = 6,
            // These are defined in ncrypt.h
            NCRYPT_HASH_INTERFACE = 2,
            NCRYPT_ASYMMETRIC_ENCRYPTION_INTERFACE = 3,
            NCRYPT_SECRET_AGREEMENT_INTERFACE = 4,
            NCRYPT_SIGNATURE_INTERFACE = 5,
            NCRYPT_KEY_STORAGE_INTERFACE = 65537,
            NCRYPT_SCHANNEL_INTERFACE = 65538,
            NCRYPT_SCHANNEL_SIGNATURE_INTERFACE = 65539
        }

		public static string[] GetPresetNames()
		{
			// Same names and order as the cases in ApplyPreset, so any name returned here is
			// accepted there.
			return new string[] { NormalPreset, SecurePreset, Tls12Preset };
		}

		/// <summary>
        /// Opinionated operation that will try to pick the best options applying a preset
        /// list of names
        /// </summary>
		public static bool ApplyPreset(
			string presetName)
        {
            // Only protocol changes set this flag; changes made to suites by EnableCryptoSuites
            // are not reflected in the return value.
            bool changesMade = false;
            switch (presetName)
            {
                case NormalPreset:
                    { 
                        // The predicate receives each name from GetKnownProtocols, so
                        // "StartsWith(\"T\")" enables the three TLS entries and disables PCT and
                        // SSL.
                        changesMade = EnableProtocols(
                            delegate (string protocol) {
                                return protocol.StartsWith("T"); });
                        EnableCryptoSuites(
                            SortAndFilterSuites(
                                null, 
                                NormalPresetInclude.Split(';'),
                                NormalPresetExclude.Split(';')));
                        break;
                    }
                case SecurePreset:
                    {
                        changesMade = EnableProtocols(
                            delegate (string protocol) {
                                // Of the names checked, only "TLS 1.2" occurs in
                                // GetKnownProtocols, so that is the only entry this enables; every
                                // other known protocol is disabled.
                                return protocol == "TLS 1.2" || protocol == "TLS 1.3"; ;
                            });
                        EnableCryptoSuites(
                            SortAndFilterSuites(
                                null, 
                                NormalPresetInclude.Split(';'),
                                SecurePresetExclude.Split(';')));
                        break;
                    }
                case Tls12Preset:
                    {
                        changesMade = EnableProtocols(
                            delegate (string protocol)
                            {
                                return protocol == "TLS 1.2" || protocol == "TLS 1.3"; ;
                            });
                        EnableCryptoSuites(
                            SortAndFilterSuites(
                                null,
                                Tls12PresetInclude.Split(';'),
                                Tls12PresetExclude.Split(';')));
                        break;
                    }
                // Thrown before any registry or suite change, so an unknown name leaves the system
                // untouched.
                default: { throw new ArgumentException("Invalid preset " + presetName); }
            }
            return changesMade;
        }
        
        public static void EnableProtocol(
			string protocol, 
			bool server,
			bool enabled)
        {
            // Registry.SetValue creates the Protocols\<protocol>\Server or \Client key if it is
            // missing.
            string key = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\"
                + protocol + (server ? @"\Server" : @"\Client");
            // The int -1 is stored as a DWORD with all bits set. IsProtocolEnabled reads it back
            // as -1, which is non-zero and so counts as enabled.
            Registry.SetValue(key, "Enabled", enabled ? -1 : 0);
            Registry.SetValue(key, "DisabledByDefault", enabled ? 0 : 1);
        }

        public static string[] SortAndFilterSuites(
            IEnumerable<string> suites,
            string[] include,
            string[] exclude)
        {
            // A null list means every suite named in the registry, taken from GetKnownSuites.
            if (null == suites)
            {
                suites = GetKnownSuites();
            }

            List<string> working = new List<string>(suites);
            // Sorts from strongest to weakest by CipherSuiteComparer weight. Each include pattern
            // below then selects its matches in this sorted order.
            working.Sort(new CipherSuiteComparer());
            List<string> filtered = new List<string>();
            foreach (string pattern in include ?? new string[] { "*" })
            {
                foreach (string item in working)
                {
                    // Skipping items already taken means a suite stays in the group of the first
                    // include pattern it matches. With "TLS_ECDHE_RSA_*" before "*", all ECDHE_RSA
                    // suites come first and the trailing "*" collects whatever remains.
                    if (filtered.Contains(item))
                    {
                        continue;
                    }
                    if (Regex.IsMatch(item, pattern.Replace("*", ".*?")))
                    {
                        bool matched = true;
                        foreach (string ePattern in exclude ?? new string[0])
                        {
                            // An exclude match on any pattern drops the suite, even when a later
                            // include pattern would also match it.
                            if (Regex.IsMatch(item, ePattern.Replace("*", ".*?")))
                            {
                                matched = false;
                                break;
                            }
                        }
                        if (matched)
                        {
                            filtered.Add(item);
                        }
                    }
                }
            }

            List<string> moveToBack = new List<string>();
            List<string> moveBackBack = new List<string>();
            foreach (string item in filtered)
            {
                // A stable partition. Non-ECDHE suites whose name ends in "_SHA" or contains
                // "_SHA_" move to the end, and both parts keep their sorted order. Example:
                // [ECDHE_..._SHA, TLS_RSA_..._SHA, TLS_RSA_..._SHA256] becomes [ECDHE_..._SHA,
                // TLS_RSA_..._SHA256, TLS_RSA_..._SHA].
                if ((item.EndsWith("_SHA") || item.Contains("_SHA_")) && !item.Contains("ECDHE"))
                {
                    moveBackBack.Add(item);
                }
                else
                {
                    moveToBack.Add(item);
                }
            }
            moveToBack.AddRange(moveBackBack);

            return moveToBack.ToArray();
        }

        /// <summary>
        /// Returns three states. Enabled present gives enabled != 0. Enabled absent with
        /// DisabledByDefault = 0 gives true. It gives null when the protocol key, the Server/Client
        /// subkey or DisabledByDefault is missing, or when DisabledByDefault is non-zero.
        /// </summary>
        public static bool? IsProtocolEnabled(
			string protocol, 
			bool server)
        {
            using (RegistryKey baseKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols", false))
            {
                using (RegistryKey protocolKey = baseKey.OpenSubKey(protocol, false))
                {
                    if (protocolKey != null)
                    {
                        using (RegistryKey instanceKey = protocolKey.OpenSubKey(server ? "Server" : "Client", false))
                        {
                            if (instanceKey != null)
                            {
                                int? enabled = (int?)instanceKey.GetValue("Enabled");
                                if (enabled == null)
                                {
                                    // A missing DisabledByDefault reads as null, and null != 0 is
                                    // true, so this branch returns null as well.
                                    if ((int?)instanceKey.GetValue("DisabledByDefault") != 0)
                                    {
                                        return null;
                                    }
                                    return true;
                                }
                                return enabled != 0;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public static string[] GetKnownProtocols()
        {
            // These strings are also the registry key names under SCHANNEL\Protocols, so their
            // spelling and spacing must match.
            return new string[] 
                    {
                        "PCT 1.0", "SSL 2.0",
                        "SSL 3.0", "TLS 1.0",
                        "TLS 1.1", "TLS 1.2"
                    };
        }

        public static void RefreshSecur32()
        {
            // The int returned by the wrapper is discarded here.
            secur32WrapperControl(Secure32Command.Refresh);
        }

        public static void AddSuite(string name, int position)
        {
            // The int position is cast to uint, so EnableCryptoSuites' -1 becomes 0xFFFFFFFF,
            // which bcrypt treats as the bottom of the list. Adding suites one by one at that
            // position keeps the caller's order.
            NativeMethods.BCryptAddContextFunction(
                    1,
                    "SSL",
                    (uint)InterfaceId.NCRYPT_SCHANNEL_INTERFACE,
                    name,
                    (uint)position);
        }

        public static void RemoveSuite(string name)
        {
            try
            {
                // Removing a suite that is not registered is treated as done. Only
                // STATUS_NOT_FOUND is swallowed; any other error is rethrown.
                NativeMethods.BCryptRemoveContextFunction(
                    1,
                    "SSL",
                    (uint)InterfaceId.NCRYPT_SCHANNEL_INTERFACE,
                    name);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // This may happen if for some reason the item we are looking for does not exists
                // This happening does not impair us at all since our job is to remove the item from
                // the list of enabled functions and it's not there, no worries
                if (ex.NativeErrorCode == STATUS_NOT_FOUND)
                {
                    return;
                }
                throw;
            }
            catch (COMException ex)
            {
                // Same as above just in case this was an unmanaged exception that somehow got mangled
                // this is an insurance-like catch, for while the above one seems to work fine
                if (ex.HResult == STATUS_NOT_FOUND)
                {
                    return;
                }
                throw;
            }
        }

        public static string[] GetKnownSuites()
        {
            // Subkey names of this Cryptography configuration key are taken as the list of suites.
            // SortAndFilterSuites uses them when it is given no list.
            using (RegistryKey cipherKey = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Cryptography\Configuration\Local\Default\00010002", false))
            {
                return cipherKey.GetSubKeyNames();
            }
        }

        public static string[] GetEnabledSuites()
        {
            List<string> suites = new List<string>();

            uint count = 0;
            IntPtr ppBuffer = IntPtr.Zero;
            // The native call allocates the buffer and writes its address into ppBuffer; the 65538
            // here equals NCRYPT_SCHANNEL_INTERFACE.
            NativeMethods.BCryptEnumContextFunctions(
                1, 
                "SSL", 
                65538,
                ref count, 
                ref ppBuffer);

            NativeMethods.CRYPT_CONTEXT_FUNCTIONS buffer =
                (NativeMethods.CRYPT_CONTEXT_FUNCTIONS)Marshal.PtrToStructure(ppBuffer, typeof(NativeMethods.CRYPT_CONTEXT_FUNCTIONS));
            for (int i=0; i < buffer.cFunctions; i++)
            {
                // From https://github.com/dotnet/corefx/blob/master/src/System.Net.Security/src/System/Net/SecurePipeLines/SecureChannel.Windows.cs
                // Marshal.PtrToStructure on this structure seems to not work, so let's do the dirty read ourselves, actually, strings are easy enough
                IntPtr suitePtr = Marshal.ReadIntPtr(new IntPtr(buffer.rgpszFunctions.ToInt64() + (IntPtr.Size * i)));

                suites.Add(Marshal.PtrToStringUni(suitePtr));
            }
            // Freed only after every string has been copied into managed memory by PtrToStringUni,
            // since the pointers read above lie inside this buffer.
            NativeMethods.BCryptFreeBuffer(ppBuffer);

            return suites.ToArray();
        }

        public static string GetSuiteFromSslStream(SslStream ssl)
        {
            try
            {
                // Walks private fields by name: _SslState, then _Context, then m_SecurityContext,
                // then _handle, then its HandleHi/HandleLo. A missing field or null value at any
                // step returns null, and so does any exception in the catch below.
                FieldInfo info = ssl.GetType().GetField(
                    "_SslState",
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic);
                if (info == null)
                    return null;
                object m_Worker = info.GetValue(ssl);
                if (m_Worker == null)
                    return null;
                info = m_Worker.GetType().GetField(
                    "_Context",
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic);
                if (info == null)
                    return null;
                object m_Context = info.GetValue(m_Worker);
                if (m_Context == null)
                    return null;
                info = m_Context.GetType().GetField(
                    "m_SecurityContext",
                    BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic);
                if (info == null)
                    return null;
                object m_Handle = info.GetValue(m_Context);
                if (m_Handle == null)
                    return null;
                info = m_Handle.GetType().GetField("_handle", BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic);
                if (info == null)
                    return null;
                object sslContext = info.GetValue(m_Handle);
                if (sslContext == null)
                    return null;

                NativeMethods.SSPIHandle handle;
                handle.HandleHi = (IntPtr)sslContext.GetType().GetField("HandleHi", BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sslContext);
                handle.HandleLo = (IntPtr)sslContext.GetType().GetField("HandleLo", BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.NonPublic).GetValue(sslContext);

                NativeMethods.SecPkgContext_CipherInfo cipherInfo = default(NativeMethods.SecPkgContext_CipherInfo);
                // The version field is set before the query. The suite name is read from
                // szCipherSuite after QueryContextAttributes fills the struct.
                cipherInfo.dwVersion = 1;

                NativeMethods.QueryContextAttributes(ref handle, 100, ref cipherInfo);
                return cipherInfo.szCipherSuite;
            }
            catch
            {
                return null;
            }
        }

        public static void EnableCryptoSuites(IEnumerable<string> data)
        {
            List<string> suites = new List<string>(data);
            string[] existingSuites = GetEnabledSuites();
            bool alreadyDone = true;
            // The lists count as equal only if they have the same length and the same names at the
            // same positions, so a reordering also triggers a rewrite.
            if (suites.Count != existingSuites.Length)
            {
                alreadyDone = false;
            }
            else
            {
                for (int i = 0; i < existingSuites.Length; i++)
                {
                    if (suites[i] != existingSuites[i])
                    {
                        alreadyDone = false;
                    }
                }
            }
            if (!alreadyDone)
            {
                // Every existing suite is removed before the new ones are appended, so the final
                // order is exactly the order in data. Until the adds finish, the registered list
                // is empty or partial.
                foreach (string suite in existingSuites)
                {
                    RemoveSuite(suite);
                }

                foreach (string suite in suites)
                {
                    AddSuite(suite, -1);
                }
            }
        }

        public static bool EnableProtocols(Predicate<string> check)
        {
        	bool changesMade = false;
            foreach (string protocol in GetKnownProtocols())
            {
                bool enabled = check.Invoke(protocol);
                // Index order gives client (false) first, then server (true); each is compared and
                // written on its own.
                bool[] stateTests = new bool[] { false, true };
                foreach (bool isServer in stateTests)
                {
                    // Get the existing state
                    bool? currentState = IsProtocolEnabled(protocol, isServer);
                    // A null current state never equals a bool, so protocols with no settled
                    // registry state are always written and reported as changed.
                    if (currentState != enabled)
                    {
                        EnableProtocol(protocol, isServer, enabled);
                        changesMade = true;
                    }
                }
            }
            return changesMade;
        }

        private static int secur32WrapperControl(
            Secure32Command command)
        {
            return NativeMethods.WrapperControl((int)command);
        }

        /// <summary>
        /// Each of the four flags is mapped on its own, and other input bits are ignored. Example:
        /// Tls11 | Tls12 gives SslProtocols.Tls11 | SslProtocols.Tls12; input with none of the four
        /// gives 0, which is SslProtocols.None.
        /// </summary>
        public static SslProtocols ConvertSslProtocols(
            SecurityProtocolType securityProtocol)
        {
            // If ever Windows 10 / Server 2016 come out with TLS 1.3
            // and a new .NET framework adds support we can look at
            // dynamically detecting the new framework and bring it in
            // here, since on older systems the compiler would complain
            // if we include it by itself on this enum

            SslProtocols found = 0;

            if (securityProtocol.HasFlag(SecurityProtocolType.Ssl3))
            {
                found |= SslProtocols.Ssl3;
            }

            if (securityProtocol.HasFlag(SecurityProtocolType.Tls11))
            {
                found |= SslProtocols.Tls11;
            }
            
            if (securityProtocol.HasFlag(SecurityProtocolType.Tls12))
            {
                found |= SslProtocols.Tls12;
            }
            
            if (securityProtocol.HasFlag(SecurityProtocolType.Tls))
            {
                found |= SslProtocols.Tls;
            }

            return found;
        }

        /// <summary>
        /// Higher weight sorts first (wy - wx), and ties sort in descending ordinal string order (y
        /// compared to x).
        /// </summary>
        private class CipherSuiteComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                int wx = weight(x);
                int wy = weight(y);
                if (wx == wy)
                {
                    return string.Compare(y, x);
                }
                return wy - wx;
            }

            /// <summary>
            /// The weights add up. Example: "TLS_ECDHE_ECDSA_WITH_AES_256_GCM_SHA384" scores
            /// 10+20+20+10+10 = 70, "TLS_ECDHE_RSA_WITH_AES_128_CBC_SHA256" scores 10+5+10+20 = 45,
            /// and "TLS_RSA_WITH_AES_128_CBC_SHA" scores 10+10-10 = 10.
            /// </summary>
            private int weight(string x)
            {
                int w = 0;
                if (x.StartsWith("TLS_"))
                {
                    w += 10;
                }
                if (x.StartsWith("TLS_ECDHE_ECDSA"))
                {
                    w += 20;
                }
                if (x.StartsWith("TLS_ECDHE_RSA"))
                {
                    w += 5;
                }
                if (x.Contains("_GCM_"))
                {
                    w += 20;
                }
                // The large penalties (-100, -200, -500) outweigh any sum of bonuses, so RC4,
                // EXPORT and NULL suites always sort below the rest.
                if (x.Contains("RC4"))
                {
                    w -= 100;
                }
                if (x.Contains("_AES"))
                {
                    w += 10;
                }
                if (x.Contains("_AES_256"))
                {
                    w += 10;
                }
                if (x.EndsWith("_SHA256"))
                {
                    w += 20;
                }
                if (x.EndsWith("_SHA"))
                {
                    w -= 10;
                }
                if (x.Contains("_EXPORT"))
                {
                    w -= 200;
                }
                if (x.Contains("_NULL"))
                {
                    w -= 500;
                }
                return w;
            }
        }
    }
}
