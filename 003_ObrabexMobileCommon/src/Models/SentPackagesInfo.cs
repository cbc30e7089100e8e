using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.Common.Models
{
  public enum BioAuthenticationType
  {
    None = 0,
    Fingerprint = 1,
    Face = 2
  }

  public enum RefreshTokenStatus
  {
    Unknown = 0,
    Valid = 1,
    Expired = 2
  }
}

namespace Obrabex.Mobile.Common.Contracts
{
  public enum MailboxType
  {
    None = 0,
    Reader = 1,
    Exchange = 2,
    O365 = 3
  }

  public enum MailboxMode
  {
    Full = 0,
    Hybrid = 1
  }
}
