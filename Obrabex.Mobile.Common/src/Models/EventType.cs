/*
 * Kind of outcome a log entry records; the second group of names are aliases sharing the first
 * five's values.
 */
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Models
{
  public enum EventType
  {
    Unknown = 0,
    Success = 1,
    Error = 2,
    Warning = 3,
    Update = 4,
    Information = 5,
    None = Unknown,
    Opened = Success,
    Failed = Error,
    Revoked = Warning,
    Updated = Update
  }
}
