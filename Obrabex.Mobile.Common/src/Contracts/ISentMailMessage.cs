/*
 * Tracks a message being sent: its content, send type, source and draft ids, registration data and
 * recipients. It also holds a State flags value and an attempt counter next to read-only progress
 * properties.
 */
using System;
using System.Collections.Generic;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.Common.Contracts
{
  public interface ISentMailMessage
  {
    IMailMessage Content { get; }
    SendType SendType { get; set; }
    string SourceId { get; set; }
    string DraftMessageId { get; set; }

    RegistrationInfo RegistrationInfo { get; set; }
    IEnumerable<MailRecipient> Recipients { get; set; }

    SentMailMessageState State { get; set; }
    int Attempt { get; set; }
    bool NeedsSending { get; }
    bool NeedsRegistering { get; }
    bool NeedsDraftDeleting { get; }
    bool IsCurrentlyActioning { get; }
    bool IsSendComplete { get; }
    bool IsIncomplete { get; }
    bool HasError { get; }
  }
}

namespace Obrabex.Mobile.Common.Models
{
  /// <summary>
  /// Bit flags, so one state holds several steps at once; for example Sent | Registered is 3, and
  /// adding Actioning gives 11.
  /// </summary>
  [Flags]
  public enum SentMailMessageState
  {
    None = 0,
    Sent = 1 << 0,
    Registered = 1 << 1,
    DraftDelete = 1 << 2,
    
    Actioning = 1 << 3
  }
}
