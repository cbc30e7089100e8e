using System;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// A request from someone for access to a sent package.
  /// </summary>
  public interface IAccessRequest
  {
    Guid Id { get; }
    DateTime CreatedUtc { get; }
    string EmailAddress { get; }
    string DisplayName { get; }
    string Message { get; }
  }
}
