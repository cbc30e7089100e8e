/*
 * Packs category, subcategory and code into one integer for each audit event, and lists the keys
 * of extra event fields. Bits 24 to 30 hold the category, bits 16 to 23 the subcategory and the
 * low 16 bits the code. Within the code, bit 0x8000 marks the federation variants. Masking with
 * the *_Mask members splits any event back into these parts.
 */
namespace Obrabex.Sdx.ClientServer.CommonData
{
    public enum EventCode
    {
        Unknown = 0,

        /// <summary>
        /// Media events fill the range from Category_Media to Category_MediaEnd, so (code &amp;
        /// Category_Mask) == Category_Media picks them out.
        /// </summary>
        Category_Media = 0x01000000,
        Category_MediaEnd = 0x01FFFFFF,
        Category_Account = 0x02000000,
        Category_BusinessAccount = 0x03000000,
        Category_Server = 0x04000000,
        /// <summary>
        /// 0x7F000000 leaves out the top bit, so the category values here stay positive ints.
        /// </summary>
        Category_Mask = 0x7F000000,

        Subcategory_AccessGranted = 0x00010000,
        Subcategory_AccessDenied = 0x00020000,
        Subcategory_Registraton = 0x00030000,
        Subcategory_Modification = 0x00040000,
        Subcategory_UserChange = 0x00050000,
        Subcategory_AccessDeniedAnonymous = 0x00060000,
        Subcategory_AccessRequest = 0x00070000,
        Subcategory_AdminAction = 0x00080000,
        /// <summary>
        /// Subcategories occupy the second byte: (0x01020003 &amp; Subcategory_Mask) gives
        /// 0x00020000, AccessDenied.
        /// </summary>
        Subcategory_Mask = 0x00FF0000,

        /// <summary>
        /// This bit lies inside Code_Mask, so a federation event keeps its base code in the lower
        /// 15 bits. MediaAccessFederationGranted, 0x01018002, has code 0x8002; without the bit that
        /// is 0x0002, the code of MediaAccessGranted.
        /// </summary>
        Federation_Mask = 0x8000,
        Code_Mask = 0xFFFF,

        /// <summary>
        /// MediaCreated, 0x01030001, splits into category 0x01000000 (Media), subcategory
        /// 0x00030000 (Registraton) and code 0x0001.
        /// </summary>
        MediaCreated = 0x01030001,
        MediaAccessGranted = 0x01010002,
        MediaAccessDenied = 0x01020003,
        MediaPropertyChange = 0x01040004,
        MediaStatusChange = 0x01040005,
        MediaAccessGrantedByProxy = 0x01010006,
        MediaAccessOfflineDataReleased = 0x01040007,
        MediaCreatedViaGateway = 0x01030008,
        MediaAccessGrantedByProxyToGateway = 0x01010009,
        MediaAccessAuthenticationRequired = 0x0106000A,
        MediaDeleted = 0x0104000B,
        MediaPacketCreated = 0x0103000C,
        MediaApprovalRequired = 0x0103000D,
        /// <summary>
        /// MediaAccessRequestReceived shares the low code 0x000C with MediaPacketCreated but
        /// differs in subcategory, so only the full value tells the two events apart.
        /// </summary>
        MediaAccessRequestReceived = 0x0107000C,
        MediaAccessRequestGranted = 0x0107000D,
        MediaAccessRequestDenied = 0x0107000E,
        MediaAccessGrantedByProxyToGatewayArchival = 0x01010014,
        MediaAccessFederationGranted = 0x01018002,
        MediaAccessFederationDenied = 0x01028003,
        MediaAccessFederationGrantedByProxy = 0x01018006,
        MediaAccessFederationGrantedByProxyToGateway = 0x01018009,
        MediaAccessFederatedAuthenticationRequired = 0x0106800A,
        MediaAccessRacFederationGranted = 0x0101800B,
        MediaAccessFederationGrantedByProxyToGatewayArchival = 0x01018014,

        /// <summary>
        /// UserAccountCreated, 0x020303E8, splits into 0x02000000 (Account), 0x00030000
        /// (Registraton) and code 0x03E8.
        /// </summary>
        UserAccountCreated = 0x020303E8,
        UserAccountPasswordReset = 0x020403E9,
        UserAccountPropertyModified = 0x020403EA,
        UserAccountEmailModified = 0x020403EB,
        UserAccountUserPrincipalNameModified = 0x020403EC,
        UserAccountPasswordChanged = 0x020403ED,
        UserProxiesSet = 0x020403EE,
        UserAccountSecurityQuestionsChanged = 0x020403EF,
        UserAccountPasswordResetInitiated = 0x020403F0,
        UserAccountSecurityQuestionsInvalid = 0x020203F1,
        UserAccountDeleted = 0x02050460,
        UserAccountDeletionRequest = 0x0203046A,
        UserAccountDeletionRequestCancel = 0x0203046B,
        UserAccountAdminPasswordResetInitiated = 0x020804B0,
        UserAccountAdminSecurityQuestionsReset = 0x020804B2,
        UserAccountAdminUserProxiesSet = 0x020804B3,
        UserAccountAdminPasswordReset = 0x020804B4,
        UserAccountAdminUpdated = 0x020804B5,

        /// <summary>
        /// Several Business* members carry category 0x02000000 rather than 0x03000000;
        /// BusinessUserAccountDeleted, 0x02050834, is one. Filtering by Category_Mask therefore
        /// groups those with Account events.
        /// </summary>
        BusinessAccountCreated = 0x030307D0,
        BusinessUserInvited = 0x030307D1,
        BusinessPolicySet = 0x030407D2,
        BusinessDetailsChanged = 0x030407D3,
        BusinessFeaturesChanged = 0x030407D4,
        BusinessPolicySetStaff = 0x030407D5,
        BusinessUserJoined = 0x030307D6,
        BusinessSsoDetailsChanged = 0x030407D7,
        BusinessAccountInviteRulesChanged = 0x030407D8,
        BusinessPolicyNoteCreated = 0x030407DA,
        BusinessPolicyNoteUpdated = 0x030407DB,
        BusinessPolicyNoteDeleted = 0x030407DC,
        BusinessAccountDeleted = 0x030407E4,
        BusinessUserAccountDeleted = 0x02050834,
        BusinessUserAccountDemoted = 0x02050835,
        BusinessUserAccountModified = 0x02050836,
        BusinessUserAccountPasswordReset = 0x02050837,
        BusinessUserAccountMoved = 0x02050838,
        BusinessUserAccountCreated = 0x02030839,
        BusinessUserAccountCreatedOnBehalf = 0x0203083A,
        BusinessAccountUserMovedIn = 0x0303083B,
        BusinessAccountUserMovedOut = 0x0303083C,

        /// <summary>
        /// Every Server event here falls under subcategory Modification (0x00040000).
        /// </summary>
        ServerSSOConfigurationChanged = 0x04040898,
        ServerS3AccountAdded = 0x04040899,
        ServerS3AccountUpdated = 0x0404089A,
        ServerS3AccountDeleted = 0x0404089B,
        ServerExternalServiceAdded = 0x0404089C,
        ServerExternalServiceUpdated = 0x0404089D,
        ServerExternalServiceDeleted = 0x0404089E,
    }

    /// <summary>
    /// OrganizationId and MediaLabel hold the shorter strings OrgId and Label, so stored keys match
    /// the string values, not the member names.
    /// </summary>
    public static class EventExtraFields
    {
        public const string RecipientList = "RecipientList";
        public const string Description = "Description";
        public const string SecurityLabelId = "SecurityLabelId";
        public const string SecurityLabelName = "SecurityLabelName";
        public const string NotAfterUtc = "NotAfterUtc";
        public const string NotBeforeUtc = "NotBeforeUtc";
        public const string Geo = "Geo";
        public const string ClientInfo = "ClientInfo";
        public const string MediaStatus = "MediaStatus";
        public const string FederationSubject = "FederationSubject";
        public const string FederationThumbprint = "FederationThumbprint";
        public const string TrustNetworkId = "TrustNetworkId";
        public const string TrustNetworkName = "TrustNetworkName";
        public const string DenyReason = "DenyReason";
        public const string OrganizationId = "OrgId";
        public const string EventId = "EventId";
        public const string PreviousAction = "PreviousAction";
        public const string NewAction = "NewAction";
        public const string MediaLabel = "Label";
        public const string PacketId = "PacketId";
        public const string Roles = "Roles";
    }
}
