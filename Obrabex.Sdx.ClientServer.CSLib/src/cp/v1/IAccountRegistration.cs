using System;
using System.Linq;
using System.ServiceModel;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// Service contract interface for creation and activation of new accounts.
    /// </summary>
    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public interface IAccountRegistration
    {
        /// <summary>
        /// Gets sitename and description for the site indicated by the request.
        /// </summary>
        /// <returns>SiteInformation object</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        SiteInformation GetSiteInformation();

        /// <summary>
        /// Gets password policy enforced by Obrabex for the site indicated by the request.
        /// </summary>
        /// <param name="organizationId">The organization identifier.</param>
        /// <returns>PasswordPolicyInfo object</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        PasswordPolicyInfo GetPasswordPolicy(Guid? organizationId);

        /// <summary>
        /// Gets the invitation details.
        /// </summary>
        /// <param name="invitation">The invitation.</param>
        /// <returns>InvitationDetails object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        InvitationDetails GetInvitationDetails(string invitation);

        /// <summary>
        /// Gets the additional info requirements.
        /// </summary>
        /// <param name="upn">The upn.</param>
        /// <param name="countryCode">The country code.</param>
        /// <returns>AdditionalInformationRequired object</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        AdditionalInformationRequired GetAdditionalInfoRequirements(string upn, string countryCode = null);

        /// <summary>
        /// Attempt to create a new account based on the supplied parameters,
        /// </summary>
        /// <param name="userAccountInfo">User account information</param>
        /// <param name="securityQuestions">Answers to security questions used to verify user for password resets</param>
        /// <param name="password">Password for this new account</param>
        /// <param name="invitation">Not used - reserved</param>
        /// <param name="captchaInput">Answer to evidence email verification</param>
        /// <param name="termsAccepted">Indicates if the email terms have been accepted</param>
        /// <returns>AccountUpdateResult object</returns>
        /// <remarks>
        /// 1. The server will attempt to create a new obrabex user account based on the supplied information. The api will return a status flag
        /// indicating success or failure. If the call fails additional information may be available from the psConnectFaultDetails object
        /// (the Details property of the FaultException&lt;psConnectFaultDetails&gt; object).
        /// Important: If the call finds that the account already exists on the local server, it will fail UNLESS the upn address
        /// the accountname attribute of the userAccountInfo object matches the localhosts own email name attribute. In exchange
        /// server this is stored in the user properties of the user account, meaning that the user can never register themselves
        /// if their actual exchange email address matches another users email address. This will result the the call failing with
        /// the error "Account already exists"
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        AccountUpdateResult CreateAccount(UserRegistrationInfo userAccountInfo, SecurityQuestion[] securityQuestions, string password, string invitation, CaptchaInput captchaInput, bool termsAccepted);

        /// <summary>
        /// Generates the captcha.
        /// </summary>
        /// <param name="upn">The upn.</param>
        /// <param name="width">The width.</param>
        /// <param name="height">The height.</param>
        /// <param name="bmpFormat">if set to <c>true</c> [BMP format].</param>
        /// <returns>CaptchaInfo object</returns>
        /// <remarks>
        /// Generates a captcha for accounts creation and registration.  This single method can be called to provice a captcha for both instances.
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        CaptchaInfo GenerateCaptcha(string upn, int width, int height, bool bmpFormat);

        /// <summary>
        /// Gets the captcha image.
        /// </summary>
        /// <param name="cookie">The cookie.</param>
        /// <param name="format">The format.</param>
        /// <returns>a byte array containing the captcha</returns>
        /// <remarks>
        /// Gets the captcha image which was generated in GenarateCaptcha().  This is optional, in that getting the image is not strictly required, though is recommended.
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        byte[] GetCaptchaImage(string cookie, CaptchaImageFormat format);

        /// <summary>
        /// Resets the password.
        /// </summary>
        /// <param name="upn">The upn.</param>
        /// <param name="captchaInfo">The captcha information.</param>
        /// <returns>AccountUpdateResult object</returns>
        /// <remarks>
        /// Used when a user has forgotten their password.  The server will send an email to the address supplied (which must be the same as that used when the account was registered)
        /// The email message will contain details of how the user can change their password to one of their own choosing.
        /// Calling this may cause the users account to become temorarily locked.
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        AccountUpdateResult ResetPassword(string upn, CaptchaInput captchaInfo);

        /// <summary>
        /// Activates the specified activation code.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        /// <param name="optParams">Activation parameters.</param>
        /// <remarks>
        /// Used to complete the process of registering a new account or resetting a password.  This should only be called if the call to CreateAccount() was successful and returned AccountUpdateResult::EmailUpdateRequired
        /// (Indicating that the remote server was unable to send a verification email to the new users desired address), or the call to ResetPassword() was successful.
        /// For the new account case, the method takes the activation code returned in the CreateAccountRequest parameters object and
        /// the new password request the user to choose.  The supplied activation code is submitted and the account is activated.
        /// For the reset password case, the method takes the activation code returned from the pscaRequestPasswordReset api and the new password
        /// the user has chosen.  The supplied activation code is submitted and the account is activated.
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        void Activate(string activationCode, ActivationParameters optParams);

        /// <summary>
        /// Gets the activation information.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        /// <returns>ActivationInfo object</returns>
        /// <remarks>
        /// This method can be used to determine if the code is truly an activation code, and what kind of activation is required
        /// (and if security questions are needed).
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        ActivationInfo GetActivationInfo(string activationCode);

        /// <summary>
        /// Verifies the security questions.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        /// <param name="securityQuestions">The security questions.</param>
        /// <returns>SecurityQuestionsVerificationResult object</returns>
        /// <remarks>
        /// If GetActivationInfo() indicates that security questions are required, they can be proven prior to Activate() using this method.
        /// </remarks>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        SecurityQuestionsVerificationResult VerifySecurityQuestions(string activationCode, SecurityQuestion[] securityQuestions);

        /// <summary>
        /// Executes the resolution option identified.
        /// </summary>
        /// <param name="activationCode">The activation code.</param>
        /// <param name="resolutionCode">The resolution code.</param>
        /// <returns>The data for the resolution result, otherwise string.empty</returns>
        [OperationContract]
        [XmlSerializerFormat]
        [FaultContract(typeof(CPFaultDetails))]
        string ExecuteOption(string activationCode, string resolutionCode);
    }
}
