/*
 * A refresh token as stored in the credential store (as JSON), with the time from which it should
 * be renewed.
 */
using System;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Common.Models
{
    public class PersistentRefreshToken
    {
        [JsonConstructor]
        public PersistentRefreshToken(string token, DateTime renewAtUtc)
        {
            Token = token;
            RenewAtUtc = renewAtUtc;
        }

        public string Token { get; }
        public DateTime RenewAtUtc { get; }
    }
}
