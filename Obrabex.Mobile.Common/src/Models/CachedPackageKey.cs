/*
 * A package key kept on the device so that a package can be opened offline until CacheUntilUtc,
 * with the access details that came with it.
 */
using System;

namespace Obrabex.Mobile.Common.Models
{
    public class CachedPackageKey
    {
        public CachedPackageKey(string id, string name, byte[] key, DateTime cacheUntilUtc, byte[] accessInfo)
        {
            PackageId = id;
            ClassificationDisplayName = name;
            Key = key;
            ValidUntilUtc = cacheUntilUtc;
            AccessInfo = accessInfo;
        }

        public string PackageId { get; }
        public string ClassificationDisplayName { get; }
        public byte[] Key { get; }
        public DateTime ValidUntilUtc { get; }
        public byte[] AccessInfo { get; }
    }
}
