/*
 * Defines enums for mail handling: restriction flags, message types with alias names, and send
 * types for new, reply, forward, plaintext and external sends.
 */
using System;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;

namespace Obrabex.Mobile.Common.Models
{
  /// <summary>
  /// These are flags: NoExtract | NoPrint is 3, and the DoNot aliases share the same bits.
  /// </summary>
  [Flags]
  public enum MessageRestrictions
  {
    None = 0,
    NoExtract = 1 << 0,
    NoPrint = 1 << 1,
    DoNotExtract = NoExtract,
    DoNotPrint = NoPrint,
  }

  public enum MessageType
  {
    Unknown = 0,
    External = 1,
    Received = 2,
    Sent = 3,
    Copy = 4,
    Draft = 5,
    /// <summary>
    /// Aliases share the underlying number, so Draft, Drafts and New_Draft cannot be told apart
    /// once stored or compared.
    /// </summary>
    Drafts = Draft,
    New_Draft = Draft,
    SentMail = Sent,
    Outbox = 6,
    Package = 7,
    Protected = Package,
    Encrypted = Package,
    Internal = 8,
    Reader = Internal,
    Unread = 9,
    Original = 10
  }    

  public enum SendType
  {
    New,
    Reply,
    ReplyAll,
    Forward,
    Plaintext,
    External
  }
}
