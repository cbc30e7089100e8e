using System;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public static class ObrabexOid
    {
        public const string Obrabex = "1.3.6.1.4.1.36665";
        public const string Switch = Obrabex + ".1";
        // Bits used for pkix certificates
        public const string Federation = Switch + ".3";
        public const string Federation_KeyUsage = Federation + ".1";

        /// <summary>
        /// Certificate Key Usage Flags
        /// 
        /// 1 - ProxyAuth: Allows cert to be used for proxy authentication
        /// </summary>
        public const string Federation_KeyUsage_ProxyAuth = Federation_KeyUsage + ".1";

        public const string Federation_Policy = Federation + ".2";
        public const string Federation_Policy_TrustNetwork = Federation_Policy + ".3";
        /// <summary>
        /// Single trust network
        /// </summary>
        public const string Federation_Policy_ObrabexTrustNetwork = Federation_Policy_TrustNetwork + ".1";
        /// <summary>
        /// 1.3.6.1.4.1.36665.1.3.2.3.9999.1
        /// </summary>
        public const string Federation_Policy_TestTrustNetwork1 = Federation_Policy_TrustNetwork + ".9999.1";

        /// <summary>
        /// 1.3.6.1.4.1.36665.1.3.2.3.9999.2
        /// </summary>
        public const string Federation_Policy_TestTrustNetwork2 = Federation_Policy_TrustNetwork + ".9999.2";

        public const string Federation_Uris = Federation + ".3";
    }
}
