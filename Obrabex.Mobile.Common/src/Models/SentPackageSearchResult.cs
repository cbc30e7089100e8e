/*
 * One page of sent packages and whether more follow.
 */
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Common.Models
{
    public class SentPackageSearchResult
    {
        public IEnumerable<ISentPackage> Packages { get; set; }
        public bool HasMoreResults { get; set; }
    }
}
