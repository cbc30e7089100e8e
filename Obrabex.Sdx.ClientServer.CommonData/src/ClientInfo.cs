/*
 * Describes a client to a server: type, version, OS string, UI language, time-zone offset, an
 * identifying cookie, capabilities and IP. The static constructor computes the OS string and
 * cookie once per process. On the Win32NT platform the OS string comes from native version calls,
 * and the cookie from a hash of WMI hardware properties, falling back to a hash of machine and
 * user names; other platforms use Environment.OSVersion and that fallback hash. ToCompactString
 * and FromCompactString convert the first five fields to and from a pipe-separated line, and the
 * XmlAttribute fields define the XmlSerializer form.
 */
using System;
using System.Globalization;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public sealed class ClientInfo
    {
        /// <summary>
        /// Holds the name of ClientType.Unknown, used as the type of every CreateCurrent instance.
        /// </summary>
        private static String s_unknown;
        private static readonly String s_osVersion;
        private static readonly String s_sCookie;
        /// <summary>
        /// Mirrors the native OSVERSIONINFOEX layout; field order, types and the 128-character
        /// inline string must match what GetVersionEx and RtlGetVersion write.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OSVERSIONINFOEX
        {
            public Int32 dwOSVersionInfoSize;
            public Int32 dwMajorVersion;
            public Int32 dwMinorVersion;
            public Int32 dwBuildNumber;
            public Int32 dwPlatformId;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public String szCSDVersion;
            public Int16 wServicePackMajor;
            public Int16 wServicePackMinor;
            public Int16 wSuiteMask;
            public Byte wProductType;
            public Byte wReserved;
        }
        static ClientInfo()
        {
            ClientType ClientType = ClientType.Unknown;
            s_unknown = ClientType.ToString();
            Int32 eOSVer = (Int32)Environment.OSVersion.Platform;
            // 2 is the Win32NT value of PlatformID.
            if (eOSVer == 2)
            {
                s_osVersion = getWin32OsVersion();
                s_sCookie = Hash.GetHash() ?? Hash.GetFailureId();
            }
            else
            {
                Int32 iServicePack = 0;
                // Takes the first run of digits, so "Service Pack 3" gives 3 and text without
                // digits leaves 0.
                Match tMatch = Regex.Match(Environment.OSVersion.ServicePack, "\\d+");
                if (tMatch.Success)
                {
                    iServicePack = Convert.ToInt32(tMatch.Value);
                }
                Version tVersion = Environment.OSVersion.Version;
                // Here pt is the platform id plus 100, so 4 becomes pt:104; on the Win32NT path
                // the same field carries wProductType.
                s_osVersion =
                    String.Format(
                        "{0}.{1} pt:{2} b:{3} sp:{4}",
                        tVersion.Major,
                        tVersion.Minor,
                        eOSVer + 100,
                        tVersion.Build,
                        iServicePack);
                s_sCookie = Hash.GetFailureId();
            }
        }

        private static String getWin32OsVersion()
        {
            OSVERSIONINFOEX oOsVersion = new OSVERSIONINFOEX();
            // Both native calls read this size from the struct, so it must be set before each
            // call.
            oOsVersion.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
            GetVersionEx(ref oOsVersion);

            try
            {
                // check to see if we can get better information using the newer function call
                OSVERSIONINFOEX oRtlVersion = new OSVERSIONINFOEX();
                oRtlVersion.dwOSVersionInfoSize = Marshal.SizeOf(typeof(OSVERSIONINFOEX));
                // a zero status (success) marshals as false
                if (!RtlGetVersion(ref oRtlVersion))
                {
                    // The struct is replaced only on a zero status; an exception from the call
                    // keeps the GetVersionEx values.
                    oOsVersion = oRtlVersion;
                }
            }
            catch
            {
                // ignore failure
                // GetVersionEx will lie below Win8.1/Server2012r2 unless we have a manifest entry making us "newer"
            }
            return String.Format("{0}.{1} pt:{2} b:{3} sp:{4}", 
                oOsVersion.dwMajorVersion, oOsVersion.dwMinorVersion, oOsVersion.wProductType, oOsVersion.dwBuildNumber, oOsVersion.wServicePackMajor);
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool GetVersionEx(ref OSVERSIONINFOEX osVersionInfo);

        [DllImport("ntdll.dll")]
        private static extern bool RtlGetVersion(ref OSVERSIONINFOEX osVersionInfo);

        public String ToCompactString()
        {
            // proc turns null into an empty string and caps version, OS and capabilities at 50
            // characters, while ClientType and Language go out unchanged. Cookie, TimeZoneOffset
            // and IP are not included, and a '|' inside a field would shift the fields when read
            // back.
            return ClientType + "|" + proc(ClientVersion) + "|" + proc(OS) + "|" + proc(Capabilities) + "|" + Language;
        }

        public static ClientInfo FromCompactString(String compactString)
        {
            if (compactString == null)
            {
                return null;
            }
            // Split returns at least one element, so ClientType is always set; missing trailing
            // fields become null, and empty ones stay empty strings.
            var parts = compactString.Split('|');
            return new ClientInfo()
            {
                ClientType = parts[0],
                ClientVersion = parts.Length > 1 ? parts[1] : null,
                OS = parts.Length > 2 ? parts[2] : null,
                Capabilities = parts.Length > 3 ? parts[3] : null,
                Language = parts.Length > 4 ? parts[4] : null
            };
        }

        /// <summary>
        /// Strings of 50 characters or fewer come back unchanged; longer ones are cut to 50.
        /// </summary>
        private static String proc(String s)
        {
            if (s == null)
            {
                return String.Empty;
            }
            else if (s.Length < 50)
            {
                return s;
            }
            else
            {
                return s.Substring(0, 50);
            }
        }

        public override String ToString()
        {
            return String.Format("ClientInfo(Type={0}, Version={1}, OS={2}, Language={3}, TZO={4}, Cookie={5}, Caps={6}, IP={7})", ClientType, ClientVersion, OS, Language, TimeZoneOffset, Cookie, Capabilities, IP);
        }

        /// <summary>
        /// TimeZoneOffset is the local UTC offset in whole seconds, so UTC+5:30 gives 19800;
        /// Capabilities and IP stay null.
        /// </summary>
        public static ClientInfo CreateCurrent()
        {
            var clientInfo = new ClientInfo()
            {
                ClientType = s_unknown,
                ClientVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(),
                OS = s_osVersion,
                Language = CultureInfo.CurrentUICulture.Name,
                TimeZoneOffset = (Int32)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalSeconds,
                Cookie = s_sCookie,
            };
            return clientInfo;
        }

        /// <summary>
        /// ClientType, Cookie, Capabilities and IP stay null.
        /// </summary>
        public static ClientInfo CreateUnknown()
        {
            return new ClientInfo
            {
                OS = String.Empty,
                Language = "en-US",
                ClientVersion = String.Empty,
                TimeZoneOffset = 0,
            };
        }

        public ClientInfo Copy()
        {
            // shallow copy is appropriate as the contained strings are immutable
            return (ClientInfo)MemberwiseClone();
        }

        /// <summary>
        /// XmlSerializer writes each public field below as an attribute with the short name given.
        /// </summary>
        [XmlAttribute("type")]
        public String ClientType;

        [XmlAttribute("version")]
        public String ClientVersion;

        [XmlAttribute("cookie")]
        public String Cookie;

        [XmlAttribute("language")]
        public String Language;

        [XmlAttribute("os")]
        public String OS;

        [XmlAttribute("tzo")]
        public Int32 TimeZoneOffset;

        [XmlAttribute("caps")]
        public String Capabilities;

        [XmlAttribute("ip")]
        public String IP;

        class Hash
        {
            /// <summary>
            /// Joins the BIOS, baseboard and system UUID strings with '|', hashes their UTF-8 bytes
            /// and turns the first 16 digest bytes into a Guid, so the same hardware values give
            /// the same id. Any exception gives null, which the static constructor replaces with
            /// GetFailureId.
            /// </summary>
            public static String GetHash()
            {
                try
                {
                    using (var hasher = Common.Crypto.CryptoFactory.CreateSHA1())
                    {
                        String hashstr = String.Join("|", new[] { biosId(), baseId(), uuid() });
                        var hashdata = System.Text.Encoding.UTF8.GetBytes(hashstr);
                        var h = hasher.ComputeHash(hashdata);
                        var gdata = new Byte[16];
                        Array.Copy(h, 0, gdata, 0, 16);
                        return "R" + new Guid(gdata).ToString();
                    }
                }
                catch
                {
                    // no value in adding more detailed error reporting here, as the hash calculation shouldn't normally fail
                }

                return null;
            }

            public static String GetFailureId()
            {
                // Basic data available in all Windows versions.
                using (var hasher = Common.Crypto.CryptoFactory.CreateSHA1())
                {
                    // User name and domain are part of the input, so two users on one machine get
                    // different ids.
                    String hashstr = String.Join("|", new[] { Environment.MachineName,
                                                              Environment.UserName,
                                                              Environment.UserDomainName,
                                                              Environment.OSVersion.Platform.ToString(),
                                                              Environment.OSVersion.Version.Major.ToString() });
                    var hashdata = Encoding.UTF8.GetBytes(hashstr);
                    var h = hasher.ComputeHash(hashdata);
                    var gdata = new Byte[16];
                    Array.Copy(h, 0, gdata, 0, 16);
                    // The Z prefix keeps this id apart from the R-prefixed hardware id.
                    return "Z" + new Guid(gdata).ToString();
                }
            }

            /// <summary>
            /// Returns the property of the first instance whose wmiMustBeTrue property reads
            /// "True", or an empty string. An exception while reading the property is swallowed and
            /// the scan moves to the next instance.
            /// </summary>
            private static String identifier(String wmiClass, String wmiProperty, String wmiMustBeTrue)
            {
                String result = "";
                using (var mc = new ManagementClass(wmiClass))
                using (var moc = mc.GetInstances())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        using (mo)
                        {
                            if (mo[wmiMustBeTrue].ToString() == "True" && result.Equals(""))
                            {
                                try
                                {
                                    result = mo[wmiProperty].ToString();
                                    break;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                return result;
            }

            /// <summary>
            /// Stops at the first instance whose property can be read, even when it is null, which
            /// leaves an empty string; only an exception moves on to the next instance.
            /// </summary>
            private static String identifier(String wmiClass, String wmiProperty)
            {
                String result = "";
                using (var mc = new ManagementClass(wmiClass))
                using (var moc = mc.GetInstances())
                {
                    foreach (ManagementObject mo in moc)
                    {
                        using (mo)
                        {
                            if (result.Equals(""))
                            {
                                try
                                {
                                    var o = mo[wmiProperty];
                                    if (o != null)
                                    {
                                        result = o.ToString();
                                    }
                                    break;
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                }
                return result;
            }

            private static String biosId()
            {
                // The parts are concatenated without separators.
                return identifier("Win32_BIOS", "Manufacturer") +
                        identifier("Win32_BIOS", "IdentificationCode") +
                        identifier("Win32_BIOS", "SerialNumber");
            }

            private static String diskId()
            {
                return identifier("Win32_DiskDrive", "Model") +
                        identifier("Win32_DiskDrive", "Manufacturer") +
                        identifier("Win32_DiskDrive", "Signature") +
                        identifier("Win32_DiskDrive", "TotalHeads");
            }

            private static String baseId()
            {
                return identifier("Win32_BaseBoard", "Model") +
                        identifier("Win32_BaseBoard", "Manufacturer") +
                        identifier("Win32_BaseBoard", "Name") +
                        identifier("Win32_BaseBoard", "SerialNumber");
            }

            private static String videoId()
            {
                return identifier("Win32_VideoController", "DriverVersion") +
                        identifier("Win32_VideoController", "Name");
            }

            private static String uuid()
            {
                return identifier("Win32_ComputerSystemProduct", "UUID");
            }
        }
    }
}
