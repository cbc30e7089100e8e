/*
 * Holds the fields of a colon-separated token string and answers questions about it: its type,
 * whether it may compose, and whether it is still within its time limits. The fields are private
 * and are filled only by the string TryParse. The Secret overloads unprotect the token and pass
 * the plain text to that same method, and each Parse throws where its TryParse would return false.
 */
using Obrabex.Common.Crypto;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public class TokenDetails
    {
        private string _details;
        private string _username;
        private string _tokenType;
        private string _authority;
        private string _ipAddress;

        private DateTime _issueUtc;
        private DateTime _expirationUtc;


        public string Details => _details;
        public string Username => _username;
        public string TokenType => _tokenType;
        public string Authority => _authority;
        /// <summary>
        /// The authority is a comma-separated list. For "FederationProxy/srvA,net1,x,srvB",
        /// IssuingServer is "srvA", TrustNetworkId is "net1" and RemoteServer is "srvB", with the
        /// third item skipped. Without a '/' in the type part the authority is null, and so are all
        /// three.
        /// </summary>
        public string IssuingServer => _authority?.Split(',').FirstOrDefault();
        public string TrustNetworkId => IsFederated ? _authority?.Split(',').Skip(1).FirstOrDefault() : null;
        public string RemoteServer => IsFederated ? _authority?.Split(',').Skip(3).FirstOrDefault() : null;
        public string IpAddress => _ipAddress;
        public DateTime IssueUtc => _issueUtc;
        public DateTime ExpirationUtc => _expirationUtc;

        public bool CanCompose => TokenType == "WebReader" || TokenType == "Full" || TokenType == "ViaSSO" || TokenType == "ViaRefresh";
        public bool IsFederated => TokenType == "FederationProxy";
        public bool IsAnonymous => _username == "anonymous@user";
        public bool IsNone => TokenType == "None";
        public bool IsService => TokenType == "ServiceAuth";
        public bool HasDetails => !String.IsNullOrEmpty(_details);

        public bool IsValid(string serviceId)
        {
            // Anonymous tokens never pass, and the details part must equal serviceId exactly
            // (ordinal, case-sensitive) before the time checks run.
            if (IsAnonymous || _details != serviceId) return false;
            return IsValid();
        }

        public bool IsValid()
        {
            DateTime now = DateTime.UtcNow;
            if (ExpirationUtc < now)
                return false;
            // Besides expiry, a token issued more than a day ago is rejected unless it is a
            // Refresh token: a "Full" token issued 25 hours ago fails here even if ExpirationUtc
            // is still in the future.
            if (IssueUtc < now.AddDays(-1) && TokenType != "Refresh")
                return false;
            return true;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Code Quality", "IDE0063:Use simple 'using' statement", Justification = "<Pending>")]
        public static bool TryParse(Secret token, out TokenDetails tokenDetails)
        {
            string unsecuredToken = null;
            try
            {
                using (Secret unprotectedToken = token.Copy().Unprotect())
                {
                    unsecuredToken = unprotectedToken.ToUnprotectedString();
                    return TryParse(unsecuredToken, out tokenDetails);
                }
            }
            finally
            {
                // Runs whether parsing returns or throws, so the plain-text token reaches Zeroize
                // on every path; it is still null if Unprotect or ToUnprotectedString failed.
                Secret.Zeroize(unsecuredToken);
            }
        }

        public static bool TryParse(string tokenString, out TokenDetails token)
        {
            token = null;
            if (tokenString == null) return false;
            string[] parts = tokenString.Split(':');
            // The expected layout is "$token:user:expiryHex:type/authority:ip:issueHex:details".
            // Fewer than seven parts or another first part gives false with token null, and parts
            // after the seventh are ignored.
            if (parts.Length < 7 || parts[0] != "$token") return false;

            long expirationUtc, issueUtc;
            // Both times are hexadecimal Windows file times. Negative values and values past
            // DateTime.MaxValue are refused here so that DateTime.FromFileTimeUtc below cannot
            // throw.
            if (!long.TryParse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out expirationUtc) ||
                !long.TryParse(parts[5], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out issueUtc) ||
                expirationUtc < 0 || issueUtc < 0 ||
                expirationUtc > DateTime.MaxValue.ToFileTimeUtc() || issueUtc > DateTime.MaxValue.ToFileTimeUtc())
                return false;

            // Splitting only at the first '/' keeps any later slashes inside the authority.
            string[] auth = parts[3].Split(new[] { '/' }, 2);
            token = new TokenDetails()
            {
                _username = parts[1],
                _expirationUtc = DateTime.FromFileTimeUtc(expirationUtc),
                _ipAddress = parts[4],
                _issueUtc = DateTime.FromFileTimeUtc(issueUtc),
                _details = parts[6],
                _tokenType = auth.First(),
                _authority = auth.Skip(1).FirstOrDefault(),
            };
            return true;
        }

        public static TokenDetails Parse(string tokenString)
        {
            if (!TryParse(tokenString, out TokenDetails token))
                throw new ArgumentOutOfRangeException(nameof(tokenString), "Invalid token");
            return token;
        }

        public static TokenDetails Parse(Secret token)
        {
            if (!TryParse(token, out TokenDetails token2))
                throw new ArgumentOutOfRangeException(nameof(token), "Invalid token");
            return token2;
        }

        public override string ToString()
        {
            return string.Format("Token(User: {0}, Issued: {1}, Type: {2}, Expiry: {3:o})", Username, IssuingServer, TokenType, ExpirationUtc);
        }

    }
}
