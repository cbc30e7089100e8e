/*
 * Describes a registered package by media id and label, with UTC timestamps, a settable status,
 * properties and an access-request flag.
 */
using System;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface ISentPackage
  {
    Guid MediaId { get; }
    string MediaLabel { get; }
    DateTime? LastAccessedUtc { get; set; }
    DateTime? LastUpdatedUtc { get; set; }
    DateTime RegisteredAtUtc { get; }

    PackageStatus Status { get; set; }

    PackageProperties Properties { get; }
    bool ContainsAccessRequests { get; set; }
  }
}
