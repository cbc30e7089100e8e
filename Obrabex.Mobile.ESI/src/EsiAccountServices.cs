/*
 * Talks to the ESI server for the mobile account screens. Password policy, registration
 * requirements, captcha, sign-up and activation go over an anonymous connection; mobile policy and
 * account deletion use the token-authenticated connection and session cache inherited from
 * EsiBaseService. The registration calls each log, open a short-lived connection, make one server
 * call and wrap any failure in AccountException. That exception keeps the server's message only
 * when the cause was a ConnectionPointException. PingAsync and TryGetLoginUri build connections
 * from explicit credentials or server names and turn server faults into credential, connection or
 * SSO errors. A redirect seen by TryGetLoginUri is stored in the SDX_ESI_SERVER setting, which
 * CreateAnonymousConnection reads afterwards.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CommonData;
using System.Security.Authentication;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using SecurityQuestion = Obrabex.Sdx.ClientServer.CSLib.cp.v1.SecurityQuestion;

namespace Obrabex.Mobile.ESI
{
    public class EsiAccountServices : EsiBaseService, IEsiAccountServices
    {
        /// <summary>
        /// The token service is cast to ITokenCache for the base class, so an implementation
        /// without that interface fails here with InvalidCastException.
        /// </summary>
        public EsiAccountServices(IDeviceSettings deviceSettings, ICredentialStore credentialStore, IDeviceStorage deviceStorage, ILogger logger, IEsiTokenService tokenService)
            : base(deviceStorage, credentialStore, deviceSettings, (ITokenCache)tokenService, logger)
        {
        }

        #region IEsiAccountService

        public EsiPasswordPolicy GetPasswordPolicy()
        {
            // A ConnectionPointException passes its message on to the AccountException; any other
            // failure gets a null message and is kept only as the inner exception, the same shape
            // every registration call below uses.
            try
            {
                Logger.GettingEsiPasswordPolicy();
                using (var connection = CreateAnonymousConnection())
                {
                    // Passes null as the only argument and converts the server's policy into the
                    // app's EsiPasswordPolicy model.
                    return connection.Registration_GetPasswordPolicy(null).CreateEsiPasswordPolicy();
                }
            }
            catch (ConnectionPointException cpEx)
            {
                Logger.FailedLoadingEsiPasswordPolicy(cpEx);
                throw new AccountException(cpEx.Message, cpEx);
            }
            catch (Exception ex)
            {
                Logger.FailedLoadingEsiPasswordPolicy(ex);
                throw new AccountException(null, ex);
            }
        }

        public RegistrationInformationRequired GetAdditionalInformation(string upn)
        {
            try
            {
                Logger.GettingAdditionalRegistrationInformation(upn);
                using (var connection = CreateAnonymousConnection())
                {
                    // The server's enum is mapped onto RegistrationInformationRequired by name
                    // through ToString and Enum.Parse, so both enums must share member names; an
                    // unmatched name throws ArgumentException, which the general catch wraps with
                    // a null message.
                    return (RegistrationInformationRequired)Enum.Parse(typeof(RegistrationInformationRequired), connection.Registration_GetAdditionalInfoRequirements(upn, null).ToString());
                }
            }
            catch (ConnectionPointException cpEx)
            {
                Logger.FailedLoadingAdditionalRegistrationInformation(cpEx, upn);
                throw new AccountException(cpEx.Message, cpEx);
            }
            catch (Exception ex)
            {
                Logger.FailedLoadingAdditionalRegistrationInformation(ex, upn);
                throw new AccountException(null, ex);
            }
        }

        public EsiCaptcha GetCaptcha(string upn, int width, int height, bool bmpFormat)
        {
            try
            {
                Logger.GettingEsiCaptcha(upn);
                using (var connection = CreateAnonymousConnection())
                {
                    // Width, height and bmpFormat reach the server unchanged; the returned cookie
                    // must come back with the user's answer, which RegisterAccount sends through
                    // CaptchaInput.
                    CaptchaInfo captcha = connection.Registration_GenerateCaptcha(upn, width, height, bmpFormat);
                    return new EsiCaptcha { ImageBytes = captcha.Image, Cookie = captcha.Cookie, Description = captcha.Description };
                }
            }
            catch (ConnectionPointException ESIEx)
            {
                Logger.FailedLoadingEsiCaptcha(ESIEx, upn);
                throw new AccountException(ESIEx.Message, ESIEx);
            }
            catch (Exception innerEx)
            {
                Logger.FailedLoadingEsiCaptcha(innerEx, upn);
                throw new AccountException(null, innerEx);
            }
        }

        public AccountRegistrationResult RegisterAccount(AccountRegistrationInfo info)
        {
            try
            {
                Logger.RegisteringNewUserAccount(info.Email);
                using (var connection = CreateAnonymousConnection())
                {
                    // The e-mail address doubles as the user principal name, and the country comes
                    // from the device rather than from the form.
                    var userInfo = new UserRegistrationInfo 
                    { 
                        GivenName = info.Firstname, 
                        Surname = info.Lastname, 
                        EmailAddress = info.Email, 
                        UserPrincipalName = info.Email,
                        Country = DeviceSettings.GetCountryCode()
                    };
                    // Each security question is copied into the server's SecurityQuestion type; a
                    // null list throws here and surfaces as AccountException.
                    var questions = new List<SecurityQuestion>();
                    foreach (var question in info.SecurityQuestions)
                        questions.Add(new SecurityQuestion(question.Question, question.Answer));

                    var captcha = new CaptchaInput 
                    { 
                        Cookie = info.Captcha.Cookie,
                        Text = info.Captcha.Answer
                    };

                    // The server's result is cast straight to AccountRegistrationResult, so the
                    // two enums' numeric values must line up.
                    return (AccountRegistrationResult)connection.Registration_CreateAccount(userInfo, questions.ToArray(), info.Password, null, captcha, true);
                }
            }
            catch (ConnectionPointException ESIEx)
            {
                Logger.FailedRegisteringNewUserAccount(ESIEx, info.Email);
                throw new AccountException(ESIEx.Message, ESIEx);
            }
            catch (Exception innerEx)
            {
                Logger.FailedRegisteringNewUserAccount(innerEx, info.Email);
                throw new AccountException(null, innerEx);
            }
        }

        public void ActivateAccount(string activationCode)
        {
            try
            {
                Logger.ActivatingNewUserAccount();
                using (var connection = CreateAnonymousConnection())
                {
                    // The activation code is forwarded as typed; any rejection arrives as an
                    // exception and becomes AccountException.
                    connection.Registration_Activate(activationCode, null);
                }
            }
            catch (ConnectionPointException ESIEx)
            {
                Logger.FailedActivatingNewUserAccount(ESIEx);
                throw new AccountException(ESIEx.Message, ESIEx);
            }
            catch (Exception innerEx)
            {
                Logger.FailedActivatingNewUserAccount(innerEx);
                throw new AccountException(null, innerEx);
            }
        }

        public async Task<MobilePolicy> GetMobilePolicy(string upn)
        {
            // Every failure, including TokenExpiredException or ConnectionException raised by
            // Synchronize, comes out as AccountException with a null message.
            try
            {
                Logger.GettingMobilePolicy(upn);
                // Without force, Synchronize contacts the server only when the cached session is
                // due, so this call usually just reads the cache.
                await Synchronize(false);

                var sessionInfo = await SessionInfo.GetCached(DeviceStorage, Logger);
                var policy = sessionInfo.Policies.FindAndDecode<SdxCredentialsPolicy>();
                var mobileOptions = policy.MobileOptions;
                var serverPolicy = OptionsToPolicy(mobileOptions);
                // Password saving is allowed whenever PasswordSaveMobile differs from the default
                // value of its type.
                serverPolicy.AllowPasswordSave = policy.PasswordSaveMobile != default;
                return serverPolicy;
            }
            catch (Exception innerEx)
            {
                Logger.FailedGettingMobilePolicy(innerEx, upn);
                throw new AccountException(null, innerEx);
            }
        }

        private MobilePolicy OptionsToPolicy(MobileOptions mobileOptions)
        {
            // Null options switch on null and land in default. MobileDataOnly gives New app mode;
            // SecureBrowser gives Full app mode; both keep the mailbox secure-only. Only All opens
            // both to Full.
            switch (mobileOptions?.ApplicationMode)
            {
                case MobileApplicationMode.MobileDataOnly:
                    return new MobilePolicy { EsiAppMode = ApplicationMode.New, MailboxMode = MailboxMode.SecureOnly };
                case MobileApplicationMode.SecureBrowser:
                    return new MobilePolicy { EsiAppMode = ApplicationMode.Full, MailboxMode = MailboxMode.SecureOnly };
                case MobileApplicationMode.All:
                    return new MobilePolicy { EsiAppMode = ApplicationMode.Full, MailboxMode = MailboxMode.Full };
                default:
                    return new MobilePolicy { EsiAppMode = ApplicationMode.Default, MailboxMode = MailboxMode.SecureOnly };
            }
        }
        #endregion

        private ServiceConnection CreateAnonymousConnection()
        {
            var options = Utilities.GetDefaultServiceConnectionOptions(DeviceSettings.GetDeviceOS());
            // Server precedence is managed configuration, then the stored setting (which
            // TryGetLoginUri may overwrite), then a built-in host chosen by whether the device
            // country is "US"; NullIfEmpty lets empty strings fall through to the next source.
            var server = DeviceSettings.GetManagedConfigValue("SDX_ESI_SERVER").NullIfEmpty() ?? DeviceSettings.GetValueAsString("SDX_ESI_SERVER").NullIfEmpty()
                ?? (DeviceSettings.GetCountryCode() == "US" ? "us1.esi.server.example": "switch.server.example");
            // Uses the anonymous identity with no password and default options, without the client
            // information that getConnectionOptions adds.
            return new ServiceConnection(server, "anonymous@user", null, options);
        }

        public async Task<string> PingAsync(Credentials credentials)
        {
            try
            {
                var options = getConnectionOptions(DeviceSettings);

                // The password lives in a Secret that is disposed together with the connection
                // once the ping completes.
                using (var password = Secret.FromString(credentials.Password))
                using (var sc = new ServiceConnection(credentials.Server, credentials.Email, password, options))
                {
                    return await sc.PingAsync();
                }
            }
            catch (Exception eggEx)
            {
                // An AggregateException from the async call is unwrapped to its inner exception
                // before ServiceConnection translates it.
                var ex = ServiceConnection.TranslateException(eggEx is AggregateException ? eggEx.InnerException : eggEx);
                // InvalidCredentialException derives from AuthenticationException, so it has to be
                // tested before the broader branch below.
                if (ex is InvalidCredentialException)
                    throw new CredentialException(12, "Unknown username or password", ex);
                else if (ex is AuthenticationException acEx)
                {
                    if (acEx.InnerException is ConnectionPointException invCredEx)
                    {
                        // Disabled and locked accounts share code 13. Every other authentication
                        // failure without a ConnectionPointException inside falls back to code 12.
                        if (invCredEx.CPFaultSubCode == CPFaultSubCode.AccountDisabled || invCredEx.CPFaultSubCode == CPFaultSubCode.AccountLocked)
                            throw new CredentialException(13, "The user is locked out or the account is disabled", ex);
                        else
                        {
                            // Other fault pairs put both enum names in the message, for example
                            // "[Authentication:TokenInvalid]".
                            throw new ConnectionException($"Unknown ESI connection error [{invCredEx.CPFaultCode}:{invCredEx.CPFaultSubCode}]", ex);
                        }
                    }
                    else
                        throw new CredentialException(12, "Unknown username or password", ex);
                }
                else
                {
                    // Any failure that is not authentication-related is reported as the server
                    // being unreachable.
                    throw new ConnectionException("Unable to contact ESI server", ex);
                }
            }
        }

        public EsiServerModel TryGetLoginUri(string server, string username, Uri returnUrl, byte[] secret)
        {
            try
            {
                using (var tekey = Secret.FromByteArray(secret))
                using (var tunnel = new ServiceConnection(server, "anonymous@user", null, getConnectionOptions(DeviceSettings)))
                {
                    // The server answers the anonymous login-URI request with an SSO configuration
                    // that ClientSsoConfiguration.Parse reads.
                    var config = ClientSsoConfiguration.Parse(tunnel.GetLoginUri(username, returnUrl, tekey));
                    // A null configuration, or a mode other than the two SSO modes below, yields a
                    // model holding only the server name.
                    if ((config != null))
                    {
                        // An empty RelayState rejects SSO outright instead of falling back to the
                        // plain model.
                        if (string.IsNullOrEmpty(config.RelayState))
                            throw new SsoNotSupportedException("ESI server is using an outdated version and cannot use SSO.");

                        if (config.Mode == ClientSsoMode.SecureAccessSSO || config.Mode == ClientSsoMode.PowerUnifiedSSO)
                            return new EsiServerModel(server, SsoRequest.Create(config, username, config.RelayState).Url.AbsoluteUri);
                    }
                    return new EsiServerModel(server);
                }
            }
            catch (AuthenticationException authException) when (authException.InnerException is ConnectionPointException connectionEx && connectionEx.Is(CPFaultCode.Authentication, CPFaultSubCode.RedirectSite))
            {
                // On a RedirectSite fault the redirected server is saved as SDX_ESI_SERVER so
                // later anonymous connections use it, and the lookup is repeated against that
                // server.
                Logger.UsingGlobalCatalogServerResult(authException.InnerException);
                DeviceSettings.SetValueAsString("SDX_ESI_SERVER", connectionEx.Details);
                // Each further redirect recurses once more until a server answers without one.
                return TryGetLoginUri(connectionEx.Details, username, returnUrl, secret);
            }
        }

        public async Task<DateTime?> RequestAccountDeletion()
        {
            try
            {
                using (var connection = await CreateConnection())
                {
                    // The server's DateTime? reply is returned unchanged on success.
                    var result = connection.RequestDeletion(new AccountDeletionRequest { Delete = true });
                    return result;
                }
            }
            catch (TokenExpiredException)
            {
                throw; // re-throw this exception, do not allow to get suppressed
            }
            catch (Exception)
            {
                // since we attempted to disable the account, we can assume that it is disabled now even if it fails
                return DateTime.MinValue;
            }
        }

        public async Task<DateTime?> CancelAccountDeletion()
        {
            try
            {
                using (var connection = await CreateConnection())
                {
                    // Same call as RequestAccountDeletion, with Delete set to false.
                    var result = connection.RequestDeletion(new AccountDeletionRequest { Delete = false });
                    return result;
                }
            }
            catch (TokenExpiredException)
            {
                throw; // re-throw this exception, do not allow to get suppressed
            }
            catch (Exception)
            {
                // since we attempted to re-enable the account, we can assume that it is re-enabled now even if it fails
                return null;
            }
        }

        public async Task<DateTime?> GetAccountDeletionStatus()
        {
            try
            {
                using (var sc = await CreateConnection())
                {
                    // Passing null instead of a request reads the current deletion state.
                    var deletion = sc.RequestDeletion(null);
                    // Only whether a date exists is stored, so the fallback below can report a
                    // pending deletion but not its date.
                    await DeviceSettings.SetValueAsBool("SDX_ACC_DELETION_REQUESTED", deletion.HasValue);
                    return deletion;
                }
            }
            catch (Exception)
            {
                // return last known state
                return DeviceSettings.GetValueAsBool("SDX_ACC_DELETION_REQUESTED", false) ? DateTime.MinValue : (DateTime?)null;
            }
        }
    }
}
