/*
 * Returns one page of cached search hits and whether more exist.
 */
using System.Collections.Generic;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class FolderCacheSearchResult
    {
        public bool HasMoreResults { get; set; }

        public IEnumerable<CachedMessage> Messages { get; set; }
    }
}
