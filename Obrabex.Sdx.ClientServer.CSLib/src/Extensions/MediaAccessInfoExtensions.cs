/*
 * Extends MediaAccessInfo with two GetDecryptedHeader overloads that differ only in whether the
 * received date is a DateTime or a DateTimeOffset; each passes the policy, date and label on to
 * the static DEMPolicy.GetDecryptedHeader, together with the item's classification name, creator
 * principal name, id text and sensitivity.
 */
using System;
using System.Security.Cryptography;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.ClientServer.CSLib.Extensions
{
    public static class MediaAccessInfoExtensions
    {
        public static string GetDecryptedHeader(this MediaAccessInfo @this, DEMPolicy policy, DateTime receivedDate, string mediaLabel, GetDecryptedHeaderOptions options)
        {
            // A missing CreatorInfo is passed on as an empty principal name, not null.
            return DEMPolicy.GetDecryptedHeader(policy, receivedDate, mediaLabel, @this.ClassificationDisplayName, @this.CreatorInfo != null ? @this.CreatorInfo.UserPrincipalName : string.Empty, @this.Id.ToString(), @this.Sensitivity, options);
        }

        public static string GetDecryptedHeader(this MediaAccessInfo @this, DEMPolicy policy, DateTimeOffset receivedDate, string mediaLabel, GetDecryptedHeaderOptions options)
        {
            return DEMPolicy.GetDecryptedHeader(policy, receivedDate, mediaLabel, @this.ClassificationDisplayName, @this.CreatorInfo != null ? @this.CreatorInfo.UserPrincipalName : string.Empty, @this.Id.ToString(), @this.Sensitivity, options);
        }
    }
}
