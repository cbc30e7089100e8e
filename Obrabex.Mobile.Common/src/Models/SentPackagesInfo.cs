/*
 * Defines enums for biometric authentication type, refresh token status, mailbox type and mailbox
 * mode. Many members are aliases that share another member's number.
 */
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Common.Models
{
  public enum BioAuthenticationType
  {
    None = 0,
    Fingerprint = 1,
    Face = 2
  }

  /// <summary>
  /// NotSet and NotAvailable both equal Unknown (0), so a default RefreshTokenStatus matches all
  /// three.
  /// </summary>
  public enum RefreshTokenStatus
  {
    Unknown = 0,
    Valid = 1,
    Expired = 2,
    NotSet = Unknown,
    NotAvailable = Unknown,
    Exists = Valid
  }
}

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// There are only six distinct values, 0 to 5. ToString on an aliased value may return any of the
  /// names that share its number.
  /// </summary>
  public enum MailboxType
  {
    None = 0,
    NotSet = None,
    Unknown = None,
    Reader = 1,
    Secure = Reader,
    ReadOnly = Reader,
    ObrabexDirect = Reader,
    Personal = Reader,
    Mobile = Reader,
    Exchange = 2,
    ExchangeOnPremOrGeneric = Exchange,
    Sync = Exchange,
    Default = Exchange,
    ObrabexSwitchBusiness = Exchange,
    O365 = 3,
    Office365 = O365,
    MSAL = O365,
    Outlook = O365,
    ExchangeOnline = O365,
    MobileEmail = O365,
    ObrabexCompliant = O365,
    ObrabexSwitchBYOD = O365,
    Imap = 4,
    Test = 5
  }

  public enum MailboxMode
  {
    Full = 0,
    Both = Full,
    Direct = Full,
    Online = Full,
    Hybrid = 1,
    SecureOnly = 2,
    SecureEnvelope = SecureOnly,
    NoConnect = 3
  }
}
