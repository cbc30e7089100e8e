using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface ISentPackageService
  {
    /// <summary>
    /// Gets the sent packages from server and validates them against local data.
    /// </summary>
    /// <param name="start">Start index</param>
    /// <param name="count">Total items to return</param>
    /// <returns>package summaries</returns>
    Task<IEnumerable<ISentPackage>> GetSentPackages(int start, int count);

    /// <summary>
    /// Gets the sent packages from server and validates them against local data.
    /// </summary>
    /// <param name="start">Start index</param>
    /// <param name="count">Total items to return</param>
    /// <param name="search">Search term.</param>
    /// <returns>package summaries</returns>
    Task<SentPackageSearchResult> SearchSentPackages(int start, int count, string search);

    /// <summary>
    /// Downloads the access requests.
    /// </summary>
    /// <param name="mediaId">The media identifier.</param>
    /// <returns></returns>
    Task<IEnumerable<IAccessRequest>> GetAccessRequests(Guid mediaId);

    /// <summary>
    /// Sets the package status.
    /// </summary>
    /// <param name="mediaId">The media identifier.</param>
    /// <param name="newStatus">The new status.</param>
    /// <returns></returns>
    Task<ISentPackage> SetPackageStatus(Guid mediaId, PackageStatus newStatus);

    /// <summary>
    /// Updates the package properties.
    /// </summary>
    /// <param name="mediaId">The media identifier.</param>
    /// <param name="properties">The properties.</param>
    /// <returns></returns>
    Task<ISentPackage> UpdatePackageProperties(Guid mediaId, PackageProperties properties);

    /// <summary>
    /// Deletes the access request.
    /// </summary>
    /// <param name="mediaId">The media identifier.</param>
    /// <param name="properties">The properties.</param>
    /// <param name="accessRequestId">The access request identifier.</param>
    /// <returns></returns>
    Task DeleteAccessRequest(Guid mediaId, PackageProperties properties, Guid accessRequestId);

    /// <summary>
    /// Gets the total count.
    /// </summary>
    /// <returns></returns>
    Task<int> GetTotalCount();

    /// <summary>
    /// Gets the package audit count.
    /// </summary>
    /// <returns></returns>
    Task<int> GetTotalEventsCount(Guid mediaId);

    /// <summary>
    /// Gets the audit events.
    /// </summary>
    /// <param name="mediaId">The media identifier.</param>
    /// <param name="start">The start.</param>
    /// <param name="count">The count.</param>
    /// <returns></returns>
    Task<IEnumerable<Obrabex.Mobile.Common.Models.AuditEvent>> GetAuditEvents(Guid mediaId, int start, int count);
    Task RequestAccess(string mediaId, string message);
  }
}
