/*
 * One batch of search results: the messages found, whether more results remain, and whether the
 * search ran offline.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class MailboxSearchResult
    {
        public bool HasMoreResults { get; set; }

        public bool OfflineSearch { get; set; }

        public IEnumerable<IMailMessage> Messages { get; set; }
    }
}
