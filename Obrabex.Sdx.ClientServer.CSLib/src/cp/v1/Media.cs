using System;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// These flags specify the information to be included in the response to a requst for media information.
    /// </summary>
    [Serializable]
    [Flags]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum MediaInfoComponents : int
    {
        /// <summary>
        /// The medialabel element should be included in the returned information.
        /// </summary>
        [EnumMember]
        ContentsMediaLabel = 0x00000001,

        /// <summary>
        /// The &lt;summary&gt; element should be included in the returned information.
        /// </summary>
        [EnumMember]
        ContentsSummary = 0x00000002,

        /// <summary>
        /// The fileinfo element should be included in the returned information.
        /// </summary>
        [EnumMember]
        ContentsFileInfo = 0x00000004,

        /// <summary>
        /// The &lt;receipts&gt; element should be included in the returned information.
        /// </summary>
        [EnumMember]
        Receipts = 0x00000008,

        /// <summary>
        /// The &lt;authrequests&gt; element should be included in the returned information.
        /// </summary>
        [EnumMember]
        PendingAccessRequests = 0x00000010,

        /// <summary>
        /// Alias for pendingaccessrequests
        /// </summary>
        [EnumMember]
        AccessRequests = 0x00000010,

        /// <summary>
        /// The &lt;contents&gt; element but additionally with all the aggregated message statistics should be included in the returned information.
        /// </summary>
        [EnumMember]
        ContentsStatistics = 0x00000020,

        /// <summary>
        /// The hashes element should be included in the returned information.
        /// </summary>
        [EnumMember]
        ContentsHashes = 0x00000040,

        /// <summary>
        /// The &lt;recipientaccesscodes&gt; element should be included in the returned information.
        /// </summary>
        [EnumMember]
        RecipientAccessCodes = 0x00000080,

        /// <summary>
        /// The &lt;events&gt; element filtered such that only accessgrantedevents should be included in the returned information.
        /// </summary>
        [EnumMember]
        AccessGrantedEvents = 0x00000100,

        /// <summary>
        /// The &lt;event&gt; element filtered such that only accessdeniedevents should be included in the returned information.
        /// </summary>
        [EnumMember]
        AccessDeniedEvents = 0x00000200,

        /// <summary>
        /// The &lt;events&gt; element filtered such that all events (except accessdenied and accessgranted should be included in the returned information.
        /// </summary>
        [EnumMember]
        OtherEvents = 0x00000400,

        /// <summary>
        /// Alias for contentsmedialabel
        /// </summary>
        [EnumMember]
        Default = 0x00000001,

        /// <summary>
        /// Alias for default: the properties and the medialabel element
        /// </summary>
        [EnumMember]
        Properties = 0x00000001,

        /// <summary>
        /// Alias for accessdeniedevents,otherevents
        /// </summary>
        [EnumMember]
        CompleteHistory = 0x00000600,

        /// <summary>
        /// Alias for eObrabexMediaInfoComponents_ALL
        /// </summary>
        [EnumMember]
        All = 0x00FFFFFF,

        /// <summary>
        /// if supplied then any &lt;fileinfo/&gt; returned is decrepted
        /// </summary>
        [EnumMember]
        Decrypted = 0x01000000,

        /// <summary>
        /// if supplied after any mtheod called which would return policyInfo the policy evaluation object will also be included
        /// </summary>
        [EnumMember]
        ClassificationPolicy = 0x02000000,

        /// <summary>
        /// The &lt;fileinfo&gt; element should be included in the returned information, but when in DownloadLocationInfo items the download location will be included instead.
        /// </summary>
        [EnumMember]
        ContentsOfflineData = 0x04000000,

        /// <summary>
        /// Include the information required to carry out an update
        /// </summary>
        [EnumMember]
        CanUpdate = 0x08000000,

        /// <summary>
        /// No informatoin to be included
        /// </summary>
        [EnumMember]
        None = 0x00000000,
    }

    /// <summary>
    /// Flags which change how the search is carried out
    /// </summary>
    [Serializable]
    [Flags]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum MediaSearchFlags : int
    {
        /// <summary>
        /// No flags
        /// </summary>
        [EnumMember]
        None = 0x00,

        /// <summary>
        /// Do not include results
        /// </summary>
        [EnumMember]
        NoResults = 0x01,

        /// <summary>
        /// Alias for noresults: only the count of the results
        /// </summary>
        [EnumMember]
        NoCount = 0x01,

        /// <summary>
        /// Do not trim each result names and timestamps of the senders and recipients to remove domain sections of the
        /// email addresses or to only those parts of the names where there are now more than one of the same.
        /// </summary>
        [EnumMember]
        NoTrimming = 0x02,

        /// <summary>
        /// When the filter is blank and no owner is specified, limit results to only those packages which can be seen by the current user
        /// </summary>
        [EnumMember]
        Organizational = 0x04,

        /// <summary>
        /// if supplied and senders are specified the gropu members of any senders who are SDX Client groups (or groups of group) are also included in the set of media searched.
        /// </summary>
        [EnumMember]
        IncludeGroups = 0x08,

        /// <summary>
        /// if supplied perform the search with a bias towards obtaining results that the user is owner of and also to include messages where there are registered authorised
        /// (units shared with sdxreplayusers should not activate this).
        /// </summary>
        [EnumMember]
        PrivilegedPackageAccess = 0x10,
    }

    /// <summary>
    /// Status of a mediainformation query.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum MediaSearchResultStatus
    {
        /// <summary>
        /// No media matching the search criteria was found
        /// </summary>
        [EnumMember]
        NotFound = 0,

        /// <summary>
        /// The search results contains packages which match the search criteria supplied
        /// </summary>
        [EnumMember]
        ResultFound,

        /// <summary>
        /// The search found media matching the search criteria but the returned result set has been truncated because it was too large.
        /// The tstart and tend values from the last item in media recevied can be used as the fromdate and todate values
        /// respectively in a subsequent requests.
        /// </summary>
        [EnumMember]
        ResultTruncated,
    }

    /// <summary>
    /// Flags for a request which checks whether media is known.
    /// </summary>
    [Serializable]
    [Flags]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public enum IsKnownMediaFlags : int
    {
        [EnumMember]
        None = 0x00,
    }

    /// <summary>
    /// Flags describing registered media.
    /// </summary>
    [Serializable]
    [Flags]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/data/1")]
    public enum MediaFlags : int
    {
        [EnumMember]
        None = 0x00,

        [EnumMember]
        IsPersonal = 0x01,

        [EnumMember]
        HasFileInfo = 0x02,

        [EnumMember]
        HasSummary = 0x04,

        [EnumMember]
        PostRulesExecuted = 0x08,

        [EnumMember]
        HasOfflineData = 0x10,

        [EnumMember]
        OfflineDataReleased = 0x20,
    }

    /// <summary>
    /// Status of registered media.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/data/1")]
    public enum MediaStatus : int
    {
        [EnumMember]
        None = 0,

        [EnumMember]
        Registered = 1,

        [EnumMember]
        WaitingApproval = 2,

        [EnumMember]
        Active = 3,

        [EnumMember]
        Expired = 4,

        [EnumMember]
        Revoked = 5,

        [EnumMember]
        NotYetValid = 6,
    }
}
