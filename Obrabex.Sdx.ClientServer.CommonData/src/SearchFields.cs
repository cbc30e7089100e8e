/*
 * Groups field name strings for searches over media history, media and organizations. Member names
 * carry a lowercase one-letter prefix that most values omit, and the same value can appear in more
 * than one class.
 */
namespace Obrabex.Sdx.ClientServer.CommonData
{
    public static class MediaHistorySearchFields
    {
        public const string lEventId = "EventId";
        public const string gMediaId = "MediaId";
        public const string dTimeUtc = "TimeUtc";
        public const string gOrganizationId = "OrganizationId";
        public const string gObjectId = "ObjectId";
        public const string iEventCode = "EventCode";
        /// <summary>
        /// Unlike the other members, iPolicyTypeId and sObjectDn keep their prefix in the string
        /// value.
        /// </summary>
        public const string iPolicyTypeId = "iPolicyTypeId";
        public const string sObjectDn = "sObjectDn";
    }

    public static class MediaSearchFields
    {
        /// <summary>
        /// Same value, MediaId, as MediaHistorySearchFields.gMediaId, so both classes name the
        /// media key alike.
        /// </summary>
        public const string gMediaId = "MediaId";
        public const string sMediaLabel = "MediaLabel";
        public const string dRegistrationUtc = "RegistrationUtc";
        public const string dLastAccessUtc = "LastAccessUtc";
        public const string dLastUpdateUtc = "LastUpdateUtc";
        public const string dBurningUtc = "BurningUtc";
        public const string dNotAfterUtc = "NotAfterUtc";
        public const string dNotBeforeUtc = "NotBeforeUtc";
        public const string iStatus = "Status";
        public const string gOrganizationId = "OrganizationId";
        public const string gCreatorId = "CreatorId";
        /// <summary>
        /// HasPendingAccessRequests and PendingAccessRequests, at the end of this class, are
        /// distinct field names, though both constants carry the i prefix.
        /// </summary>
        public const string iHasPendingAccessRequests = "HasPendingAccessRequests";
        public const string sRecipient = "Recipient";
        public const string sTag = "Tag";
        public const string sDescription = "Description";
        public const string sGeneral = "General";
        public const string sCreatorUpn = "CreatorUpn";
        public const string sCreatorDisplayName = "CreatorDisplayName";
        public const string sSecurityLabelId = "SecurityLabelId";
        public const string sSecurityLabelName = "SecurityLabelName";
        public const string iContentsFiles = "ContentsFiles";
        public const string lContentsSize = "ContentsSize";
        public const string lMediaSize = "MediaSize";
        public const string sCreatorIsChild = "CreatorIsChild";
        public const string lMediaNo = "MediaNo";
        public const string iPendingAccessRequests = "PendingAccessRequests";
    }

    /// <summary>
    /// gOrgId holds OrganizationId, the same string as gOrganizationId in the two media classes.
    /// </summary>
    public static class OrganizationSearchFields
    {
        public const string bVerified = "IsVerified";
        public const string sName = "OrganizationName";
        public const string gOrgId = "OrganizationId";
        public const string iSeqNo = "OrganizationSeqNo";
        public const string sCode = "OrganizationCode";
        /// <summary>
        /// TimeUtc also appears as MediaHistorySearchFields.dTimeUtc.
        /// </summary>
        public const string dTimeUtc = "TimeUtc";
        public const string sInternalAccountManager = "InternalAccountManager";
        public const string sInternalTechnicalAccountManager = "InternalTechnicalAccountManager";
        public const string iInternalAccountType = "InternalAccountType";
        public const string iPartnerType = "PartnerType";
        public const string gBillingPartnerId = "BillingPartnerId";
        public const string gManagementPartnerId = "ManagementPartnerId";
        /// <summary>
        /// ManagementPartner2Id is a field separate from ManagementPartnerId.
        /// </summary>
        public const string gManagementPartner2Id = "ManagementPartner2Id";
    }
}
