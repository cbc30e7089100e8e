namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    using System;
    using System.Runtime.Serialization;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// The type of access requested.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [Flags]
    public enum AccessRequestType
    {
        /// <summary>
        /// Key unlock access.
        /// </summary>
        [EnumMember]
        Key = 0,

        /// <summary>
        /// Print media access.
        /// </summary>
        [EnumMember]
        Print = 1,

        /// <summary>
        /// Extract media access.
        /// </summary>
        [EnumMember]
        Extract = 2,
    }

    /// <summary>
    /// Enumeration with supported account update results.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum AccountUpdateResult
    {
        /// <summary>
        /// Success.
        /// </summary>
        [EnumMember]
        Success = 0,

        /// <summary>
        /// Activation required.
        /// </summary>
        [EnumMember]
        ActivationRequired = 1, // account update requires explicit activation (i.e. address, phone no change)
    }

    /// <summary>
    /// The individuals requirements of the activation process.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [Flags]
    public enum ActivationRequirements
    {
        /// <summary>The activation requires nothing.</summary>
        [EnumMember]
        None = 0,

        /// <summary>The activation requires a new password.</summary>
        [EnumMember]
        NewPassword = 0x01,

        /// <summary>The activation requires answers to the current security questions.</summary>
        [EnumMember]
        Answers = 0x02,

        /// <summary>The activation requires new security questions.</summary>
        [EnumMember]
        NewSecurityQuestions = 0x04,

        /// <summary>The activation requires further organization-related information.</summary>
        [EnumMember]
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "OrganizationInfo", Justification = "Owned by another team.")]
        OrganizationInfo = 0x08,

        /// <summary>The activation requires the user to accept new or changed terms and conditions.</summary>
        [EnumMember]
        TermsAndConditions = 0x10,

        /// <summary>The activation requires confirmation of the current password.</summary>
        [EnumMember]
        CurrentPassword = 0x20
    }

    /// <summary>
    /// The kind of activation.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum ActivationType
    {
        /// <summary>
        /// Unknown activation.
        /// </summary>
        [EnumMember]
        Unknown = 0,

        /// <summary>
        /// The activation relates to a new account being created.
        /// </summary>
        [EnumMember]
        NewAccountActivation = 1,

        /// <summary>
        /// The activation relates to a password reset of existing password.
        /// </summary>
        [EnumMember]
        PasswordReset = 2,

        /// <summary>
        /// The activation relates to an already pre-registered account.
        /// </summary>
        [EnumMember]
        PreCreatedAccountActivation = 3,

        /// <summary>
        /// The activation relates to a personalized invitation.
        /// </summary>
        [EnumMember]
        PersonalizedInvitation = 4,

        /// <summary>
        /// The activation relates to a webreader-only registration.
        /// </summary>
        [EnumMember]
        WebReaderInvitation = 5,

        /// <summary>
        /// The activation-code was invalid..
        /// </summary>
        [EnumMember]
        Invalid = 6
    }

    /// <summary>
    /// Additional user details that are needed when requesting an invitation (based on what the server needs to know and what the client can provide it with).
    /// If fields of this enum are added or changed - SERVER PREVERIFY.CS file NEEDS TO BE UPDATED.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [Flags]
    public enum AdditionalInformationRequired
    {
        /// <summary>
        /// No information required.
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// A captcha is required (see the IPreRegister-interface).
        /// </summary>
        [EnumMember]
        Captcha = 0x01,

        /// <summary>
        /// Validate valid invitation code (if user has one).
        /// </summary>
        [EnumMember]
        InvitationCode = 0x02,

        /// <summary>
        /// Invitation code is required to proceed.
        /// </summary>
        [EnumMember]
        InvitationCodeRequired = 0x04,

        /// <summary>
        /// Set when last call to AddCandidate was done with ignoreExistingAccounts = true, and it's not acceptable to the server
        /// - nothing is checked - client needs to make another call with ignoreExistingAccounts = false.
        /// </summary>
        [EnumMember]
        AccountExistenceNotChecked = 0x08
    }

    /// <summary>
    /// Specifies what kind of logic is used when comparing an answer to the security question against the correct answer .
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [Flags]
    public enum AnswerNormalizations
    {
        /// <summary>
        /// Do not ignore any characters; values must equal exactly.
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// Ignore any upper- or lower-case normalization of letters before comparing values.
        /// </summary>
        [EnumMember]
        IgnoreCase = 0x02,

        /// <summary>
        /// Any whitespace is removed before comparing values.
        /// </summary>
        [EnumMember]
        IgnoreWhitespace = 0x04,

        /// <summary>
        /// Non-alphabetical characters are ignored.
        /// </summary>
        [EnumMember]
        IgnoreNonAlpha = 0x08,
    }

    /// <summary>
    /// An enum specifying what kind of billable operation to do.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/data/1")]
    public enum BillingLevel
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Trial = 1,

        [EnumMember]
        PayAsYouGo = 2,

        [EnumMember]
        Subscription = 3
    }

    /// <summary>
    /// The billable operation flags.
    /// </summary>
    [Flags]
    public enum BillingOperation : long
    {
        // Recipients
        Unknown = 0x00000000L, // Valid value
        Shared = 0x00000000L, // Valid value
        Personal = 0x00000001L,

        // First access status.
        FirstAccessByUser = 0x00000002L,
        FirstAccessOverall = 0x00000004L, // This flag is used when determining real first access status of a file.
        FirstAccessShared = 0x00000008L,

        // Roles
        Author = 0x00000010L,
        SameOrganization = 0x00000020L,
        Authenticated = 0x00000040L,
        PaidSubscriber = 0x00000080L,

        // Actions
        ActionUnknown = 0x00000000L, // Valid value
        ActionAccess = 0x00000100L,
        ActionRegistration = 0x00000200L,

        // Product Types
        TypeUnknown = 0x00000000L, // Valid value
        TypeOptical = 0x00010000L,
        TypeEmailAttachment = 0x00020000L,
        TypeFileContainer = 0x00030000L,
        TypeServerUpload = 0x00040000L,

        // Masks
        FirstAccessMask = 0x0000000CL,
        ActionMask = 0x0000FF00L,
        TypeMask = 0x000F0000L,

        HasPaidRecipients = 0x00100000L,
    }

    /// <summary>
    /// A collection of possible suggested fault actions during CP call failure exceptions.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/data/1")]
    [Flags]
    public enum CPSuggestedFaultActions
    {
        /// <summary>
        /// No suggested actions.
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// Suggested retry.
        /// </summary>
        [EnumMember]
        Retry = 1,

        /// <summary>
        /// Suggested the client to sign-in to continue.
        /// </summary>
        [EnumMember]
        SignIn = 2,

        /// <summary>
        /// Suggested the client to request access of the protected resource.
        /// </summary>
        [EnumMember]
        RequestAccess = 4
    }

    /// <summary>
    /// A collection of update options.
    /// </summary>
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [Flags]
    public enum CanUpdateOptions
    {
        /// <summary>
        /// Not allowed.
        /// </summary>
        [EnumMember]
        None = 0,

        /// <summary>
        /// The status is allowed to be updated.
        /// </summary>
        [EnumMember]
        Status = 1,

        /// <summary>
        /// The properties are allowed to be updated.
        /// </summary>
        [EnumMember]
        Properties = 2,

        /// <summary>
        /// All options are allowed.
        /// </summary>
        [EnumMember]
        All = Properties | Status
    }

    /// <summary>
    /// Specifies the requested or returned captcha image format.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1717:OnlyFlagsEnumsShouldHavePluralNames", Justification = "Should be singular.")]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "Should be singular.")]
    public enum CaptchaImageFormat
    {
        /// <summary>
        /// No-lossy compression - Windows specific
        /// </summary>
        [EnumMember]
        Default = 0,

        /// <summary>
        /// Bmp format.
        /// </summary>
        [EnumMember]
        Bmp = 1,

        /// <summary>
        /// Jpg format.
        /// </summary>
        [EnumMember]
        Jpg = 2,

        /// <summary>
        /// Wav format (audio captcha - if supported by server).
        /// </summary>
        [EnumMember]
        Wav = 3,
    }
}
