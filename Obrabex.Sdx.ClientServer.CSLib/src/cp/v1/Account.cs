using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using System.Diagnostics.CodeAnalysis;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// IAccount
    /// </summary>
    [ServiceContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public interface IAccount
    {
        // returns updated info if the previous version is obsolete
        /// <summary>
        /// Synchronizes the user account and actuse policies with the server and downloads all policies if required
        /// </summary>
        /// <param name="previousVersion">The previous version number.</param>
        /// <param name="activePolicyIds">The currently active policy ids.</param>
        /// <returns>SynchronisationUpdate object</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0")]
        SynchronisationUpdate Synchronize(SynchronisationVersion previousVersion, string[] activePolicyIds);

        // throws password policy failure if the new password fails the password policy enforcement
        /// <summary>
        /// Changes the user password.
        /// </summary>
        /// <param name="oldPassword">The old password.</param>
        /// <param name="newPassword">The new password.</param>
        /// <param name="SecurityQuestions">The security questions.</param>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        void ChangePassword(string oldPassword, string newPassword, SecurityQuestion[] SecurityQuestions);

        // Returns List of security questions of the User
        /// <summary>
        /// Gets the security questions.
        /// </summary>
        /// <returns>SecurityQuestion array</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        SecurityQuestion[] GetSecurityQuestions();

        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        AccountUpdateResult UpdateAccountInfo(UserRegistrationInfo userAccountInfo, UpdateAccountFlags fieldsToUpdate);

        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        void JoinOrganization(string invitation);

        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        UserAccessSettings GetUserAccessSettings();

        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        void SetUserAccessSettings(UserAccessSettings settings);

        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        UserAccountInfo[] CanBeProxyOf();

        /// <summary>
        /// saves the current user settings and returns the key
        /// </summary>
        /// <param name="savedSettings">The saved settings.</param>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        string SaveUserSettings(byte[] savedSettings);

        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        MediaReplyInfo GetWebReplyInfo();

        // instead of GetWebLogonInfo()
        /// <summary>
        /// Gets the service information.
        /// </summary>
        /// <param name="type">The type.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="via">The via.</param>
        /// <returns>ServiceInfo object</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        ServiceInfo GetService(ServiceType type, ServiceParameters parameters, string via = null);

        // This method ONLY available to super users...
        /// <summary>
        /// Gets the token.
        /// </summary>
        /// <param name="request">The request.</param>
        /// <param name="via">The via.</param>
        /// <returns>The token as a string</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        string GetToken(TokenRequest request, string via = null);

        // This method ONLY available to super users...
        /// <summary>
        /// Verifies the token.
        /// </summary>
        /// <param name="token">The token.</param>
        /// <returns>TokenInfo object</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        TokenInfo VerifyToken(string token);

        // This method ONLY available to super users...
        /// <summary>
        /// Gets the ticket.
        /// </summary>
        /// <param name="nonce">The none.</param>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="returnUrl">The return URL.</param>
        /// <param name="via">The via.</param>
        /// <returns>The Ticket in bytes</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        byte[] GetTicket(string nonce, string serviceName, string returnUrl, string via = null);

        /// <summary>
        /// Gets the user details.
        /// </summary>
        /// <returns>UserBriefDetails object</returns>
        /// <remarks>
        /// Works for SSO only
        /// </remarks>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        UserBriefDetails GetUserDetails();

        /// <summary>
        /// Gets the login URI.
        /// </summary>
        /// <param name="upn">The UPN.</param>
        /// <param name="returnUrl">The return URL.</param>
        /// <param name="tekey">The TE key.</param>
        /// <returns>The login URI as a string</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        string GetLoginUri(string upn, string returnUrl, byte[] tekey);

        /// <summary>
        /// Logouts the specified device ids.
        /// </summary>
        /// <param name="deviceIds">The device ids.</param>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        void Logout(string[] deviceIds);

        /// <summary>
        /// Lists the devices.
        /// </summary>
        /// <returns>DeviceInfo array</returns>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        DeviceInfo[] ListDevices();

        /// <summary>
        /// Request Deletion of the account by an admin
        /// </summary>
        /// <param name="deletionRequest">AccountDeletionRequest object</param>
        [OperationContract]
        [FaultContract(typeof(CPFaultDetails))]
        [XmlSerializerFormat]
        DateTime? RequestDeletion(AccountDeletionRequest deletionRequest);
    }

    /// <summary>
    /// The kind of service whose information is requested.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlRoot(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum ServiceType : int
    {
        [EnumMember]
        AdminUiUrl = 0,

        [EnumMember]
        WebAccessUrl = 1,

        [EnumMember]
        ChangePasswordUrl = 2,

        [EnumMember]
        MediaPropertiesUrl = 3,

        [EnumMember]
        MediaLibraryUrl = 4,

        [EnumMember]
        WebReplyService = 5,

        [EnumMember]
        WebAccessCompose = 6,

        [EnumMember]
        PasswordResetUrl = 7,
    }

    /// <summary>
    /// Flags which specify the account fields to be updated.
    /// </summary>
    [Serializable]
    [Flags]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum UpdateAccountFlags : int
    {
        [EnumMember]
        None = 0x00,

        [EnumMember]
        ChangeProperties = 0x01,

        [EnumMember]
        ChangeEmail = 0x02,

        [EnumMember]
        ChangeUserPrincipalName = 0x04,

        [EnumMember]
        ChangeEmailNotificationFlags = 0x08,
    }

    /// <summary>
    /// The type of a user account.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/data/1")]
    public enum UserAccountType : int
    {
        [EnumMember]
        Managed = 0,

        [EnumMember]
        Unmanaged = 1,

        [EnumMember]
        UnmanagedRestricted = 2,
    }

    /// <summary>
    /// Where a policy is stored.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/data/1")]
    public enum PolicyStorageType : int
    {
        [EnumMember]
        User = 0,

        [EnumMember]
        Computer = 1,
    }
}
