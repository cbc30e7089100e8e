using System;
using System.Security.Cryptography.X509Certificates;

namespace Obrabex.Mobile.Common.Models
{
  public enum BioAuthState
  {
    /// <summary>
    /// None specified.
    /// </summary>
    Disabled = 0,

    /// <summary>
    /// Enabled credentials.
    /// </summary>
    Enabled = 1,

    /// <summary>
    /// Enabled user but the user disabled bio auth outside the app.
    /// </summary>
    EnabledThenDisabled = 2,

    /// <summary>
    /// Unknown
    /// </summary>
    Unknown = 3,
    NotEnabled = Unknown,
    Explicit = EnabledThenDisabled
  }

  public enum BioAuthStatus
  {
    /// <summary>
    /// Pending
    /// </summary>
    Pending = 0,

    /// <summary>
    /// Failed (Generic Error)
    /// </summary>
    Failed = 1,

    /// <summary>
    /// Authentication was cancelled by the user (iOS).
    /// </summary>
    Cancelled = 2,

    /// <summary>
    /// Authentication successful.
    /// </summary>
    Success = 3,

    /// <summary>
    /// Bio data changed
    /// </summary>
    BioDataChanged = 4,

    /// <summary>
    /// Bio Auth Sensor failure lockout
    /// </summary>
    TooManyAttempts = 5,

    /// <summary>
    /// No device passcode is set up.
    /// </summary>
    PasscodeNotSetError = 6,

    Value = Success,
    Fail = Failed,
    AuthenticationFailed = Failed,
    Cancel = Cancelled,
    UserCancled = Cancelled,
    RetrievingFailed = BioDataChanged,
    LockedOut = TooManyAttempts
  }

  public enum BioAuthenticationResultStatus
  {
    /// <summary>
    /// Unknown
    /// </summary>
    Unknown = 0,

    /// <summary>
    /// The authentication request completed successfully.
    /// </summary>
    Succeeded = 1,

    /// <summary>
    /// (App Level Code) The user requested to use an alternative authentication method.
    /// </summary>
    FallbackRequested = 2,

    /// <summary>
    /// The authentication request failed due to general authentication failure (e.g. biometric validation failed).
    /// </summary>
    Failed = 3,

    /// <summary>
    /// (App Level Code) The user canceled the authentication request.
    /// </summary>
    Canceled = 4,

    /// <summary>
    /// The authentication request has failed due to system. This is usually a temporary
    /// error meaning retry is possible.
    /// </summary>
    TooManyAttempts = 5,

    /// <summary>
    /// (App Level Code) An unknown error occurred.
    /// </summary>
    UnknownError = 6,

    /// <summary>
    /// (App Level Code) An availability error occurred. This may include not being authorized to use biometric authentication, not having any enrolled fingers on the device,
    /// not having a sensor available, or not having access to the device's biometric sensor hardware.
    /// </summary>
    NotAvailable = 7,

    /// <summary>
    /// The authentication request has failed due to unrecognized biometric data.
    ///
    /// In response, request the user to try again.
    /// </summary>
    /// <remarks>
    /// The error specified by this value is sent by Touch ID devices only.
    /// </remarks>
    Denied = 8,

    /// <summary>
    /// No device passcode is set up.
    /// </summary>
    PasscodeNotSetError = 9,

    /// <summary>
    /// The scan made while saving the credentials failed.
    /// </summary>
    ImplicitScanFailed = 10,

    /// <summary>
    /// The scan made while saving failed because the secure store was not set up.
    /// </summary>
    ImplicitScanFailedSecureStoreNotInitialized = 11,

    /// <summary>
    /// Biometric verification is needed again.
    /// </summary>
    NeedsReauthentication = 12,

    Success = Succeeded,
    Fail = Failed,
    UserCancel = Canceled,
    Cancelled = Canceled,
    LockedOut = TooManyAttempts
  }

  public enum CredentialType
  {
    /// <summary>
    /// Exchange User Credentials
    /// </summary>
    Exchange,

    /// <summary>
    /// MQ Privileged User Credentials
    /// </summary>
    ESI,

    /// <summary>
    /// Keychain touch settings (iOS Only).
    /// </summary>
    Bio,

    ExchangeCredentials = Exchange,
    MailCredentials = Exchange,
    OutlookCredentials = Exchange,
    Credential = Exchange,
    Secret = Exchange,
    Sender = Exchange,
    Smtp = Exchange,

    /// <summary>
    /// The ESI user and server; the password field holds the refresh token.
    /// </summary>
    Esi = ESI,
    EsiCredentials = ESI,
    RefreshToken = ESI,
    EsiToken = ESI,
    Token = ESI,
    Encrypted = ESI,
    SessionToken = ESI,
    Obrabex = ESI,
    ObrabexIdentity = ESI,
    ObrabexMail = ESI,
    Oidc = ESI,
    Unknown = ESI,
    UserCredentials = ESI,

    BioProtected = Bio,
    Biometric = Bio
  }
  [Flags]
  public enum RegistrationInformationRequired
  {
    /// <summary>
    /// No password policy is configured for the specified user's ESI server
    /// </summary>
    None = 1 << 0,

    /// <summary>
    /// The user's ESI server requires Captcha code generation to register new
    /// accounts programmatically
    /// </summary>
    Captcha = 1 << 1,

    /// <summary>
    /// The user's ESI server requires a invitation code to register
    /// </summary>
    InvitationCode = 1 << 2,

    /// <summary>
    /// If an invitation code is required (No specific Source defined).
    /// </summary>
    InvitationCodeRequired = 1 << 3,

    /// <summary>
    ///  The user's ESI server didn't check if the account already exists
    /// </summary>
    AccountExistenceNotChecked = 1 << 4,

    /// <summary>
    /// The user must choose a password
    /// </summary>
    Password = 1 << 5
  }
  public enum AccountRegistrationResult
  {
    /// <summary>
    /// Account registration success.
    /// </summary>
    Success = 0,

    /// <summary>
    /// Account registration attempt was successful. Activation is required.
    /// </summary>
    ActivationRequired = 1,
    NeedActivation = ActivationRequired
  }

  public enum BioAvailability
  {
    /// <summary>
    /// Available on this device.
    /// </summary>
    Available,

    /// <summary>
    /// The implementation is not yet implemented for this specific device.
    /// </summary>
    NoImplementation,
    NoApi,
    NoPermission,
    NoSensor,
    NoFingerprint,
    NoFallback,
    Unknown,
    Denied
  }
}
