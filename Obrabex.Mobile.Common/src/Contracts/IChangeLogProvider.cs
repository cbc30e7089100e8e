using System.Collections.Generic;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// The "what's new" pages of each version, newest first.
  /// </summary>
  public interface IChangeLogProvider
  {
    int LatestChangeLogVersion { get; }
    IEnumerable<ChangeLog> GetChangeLogs();
    ChangeLog GetLatestChangeLog();
  }
}
