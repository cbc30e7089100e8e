/*
 * A bearer token and the time (UTC) it expires.
 */
using System;

namespace Obrabex.Mobile.Common.Models
{
    public class AccessToken
    {
        public AccessToken(string token, DateTime expiry)
        {
            Token = token;
            Expiry = expiry;
        }

        public string Token { get; }
        public DateTime Expiry { get; }
    }
}
