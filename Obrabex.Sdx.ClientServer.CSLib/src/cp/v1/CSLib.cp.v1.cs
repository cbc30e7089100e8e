/*
 * Declares the plain data classes carried in service messages: activation state and the values
 * sent to complete it, brief user and organisation records, invitation details, download location
 * data, a described web request with its headers, and home site details. The classes hold no
 * logic. ActivationInfo and InvitationDetails embed OrganizationDetails, which embeds
 * OrganizationProperties and two UserRegistrationInfo contacts, so a whole organisation record
 * travels inside either message. Every member is a public field or a public read/write property,
 * so both data contract and XML serialization include all of them. Renaming any member changes its
 * element name on the wire.
 */
namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    /// <summary>
    /// The data contract serializer writes members that have no explicit Order alphabetically.
    /// XmlSerializer ignores these attributes and uses the order reflection reports, which is
    /// usually declaration order. Reordering or renaming fields can therefore change the XML that
    /// one serializer produces but not the other. The Namespace string must match the service's
    /// messages exactly.
    /// </summary>
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class ActivationInfo {
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.ActivationType Type;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.ActivationRequirements Requirements;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailAddress;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string UserPrincipalName;
        
        /// <summary>
        /// This is null when the element is absent on read, so check it before indexing. It uses
        /// the same SecurityQuestion element type as ActivationParameters.SecurityQuestions.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.SecurityQuestion[] Questions;
        
        /// <summary>
        /// This is null when the reply carries no organisation element, so dereference it only
        /// after a check.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.OrganizationDetails OrganizationInfo;
        
        /// <summary>
        /// A missing element leaves the bool default of false, so an absent value reads the same as
        /// an explicit false.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsProcessed;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string ObjectDn;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SuccessfulActivationLinkDescriptionHtml;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SuccessfulActivationLinkText;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SuccessfulActivationLinkUrl;
        
        /// <summary>
        /// It is nullable so that no value can be told apart from an offset of zero. This class
        /// fixes neither the unit nor the sign convention.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> TimeZoneOffset;
    }
    
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class SecurityQuestionsVerificationResult {
        /// <summary>
        /// Both members below are value types, so a reply without them reads as 0 and false instead
        /// of failing.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public int QuestionsCount;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool NewQuestionsRequired;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string ContactNumber;
    }
    
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class ActivationParameters {
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string NewPassword;
        
        /// <summary>
        /// When left null, the array is written as nil or omitted, depending on the serializer,
        /// rather than as an empty list.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.SecurityQuestion[] SecurityQuestions;
        
        /// <summary>
        /// A caller that never sets this sends false, because false is the bool default.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool TermsAndConditionsAccepted;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string CurrentPassword;
    }
    
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class UserBriefDetails {
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Server;
        
        /// <summary>
        /// Guid is a value type, so a reply without it deserializes to Guid.Empty, not null.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid UserId;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string UserPrincipalName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailAddress;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string UserDn;
        
        /// <summary>
        /// This is a plain array, so duplicates and any order are kept as received. It is null when
        /// the element is absent.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string[] ShortRoles;
        
        /// <summary>
        /// Unlike UserId, this is nullable, so a record can carry no organisation id at all.
        /// OrganizationName and OrganizationNameVerified are separate fields, and this class does
        /// not tie them to it.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.Guid> OrganizationId;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool OrganizationNameVerified;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SupportContact;
        
        /// <summary>
        /// This is an opaque string, and this class defines no format for it.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string AdditionalPayload;
    }
}
namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    /// <summary>
    /// Its data contract namespace ends in cpadmin rather than cp. Unlike its neighbours, it has no
    /// XmlSerializerFormat attribute. Its elements are therefore qualified differently from those
    /// of OrganizationDetails, which embeds it, when the data contract serializer writes them.
    /// </summary>
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cpadmin/1")]
    [global::System.SerializableAttribute()]
    public class OrganizationProperties {
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string VATId;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Address;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string City;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string State;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string CountryCode;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string TelephoneNumber;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string PostalCode;
    }
}
namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class InvitationDetails {
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string GivenName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string MiddleName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Surname;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailAddress;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool EmailAddressLocked;
        
        /// <summary>
        /// The three SuccessfulActivationLink fields have the same names and types as those on
        /// ActivationInfo, so their values copy across one to one.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SuccessfulActivationLinkDescriptionHtml;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SuccessfulActivationLinkText;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SuccessfulActivationLinkUrl;
        
        /// <summary>
        /// This is the same OrganizationDetails type that ActivationInfo holds as OrganizationInfo.
        /// The element names differ between the two messages because each follows its field name.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.OrganizationDetails Organization;
    }
    
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class OrganizationDetails {
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid OrganizationId;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizatiodCode;
        
        /// <summary>
        /// BillingContact and SupportContact share one type, and either may be null when its
        /// element is absent.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.UserRegistrationInfo BillingContact;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.UserRegistrationInfo SupportContact;
        
        /// <summary>
        /// An absent element reads as false, the same as an explicit false.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsVerified;
        
        /// <summary>
        /// This nested object is written under OrganizationProperties' own contract namespace, not
        /// the one declared on this class.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.OrganizationProperties Properties;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizatiodDn;
    }
}
namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class DownloadLocationInfo {
        /// <summary>
        /// Nothing in this class converts the value to UTC, so whatever DateTime is assigned is
        /// written as is. A null value means no expiry is carried.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime? ExpirationUtc;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.CreatorInfo CreatorInfo;
        
        /// <summary>
        /// A long allows sizes past the int limit of 2,147,483,647 bytes, for example 5,000,000,000
        /// for a 5 GB medium. A null value leaves the size unknown.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public long? MediaSize;
        
        /// <summary>
        /// Several hash entries may be present. The field is null when the element is missing.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.HashInfo[] HashInfo;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string MediaLabel;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool TrustedDownload;

        /// <summary>
        /// From here on, members are auto-properties rather than fields. Both kinds are public
        /// read/write, so both serializers still include them.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaId MediaId { get; set; }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string DownloadUrl { get; set; }

        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsCloud { get; set; }
    }

    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class WebRequestHeader {
        /// <summary>
        /// Name and Value pairs are kept in an array on WebRequestInfo rather than in a dictionary,
        /// so repeated header names survive a round trip in their original order.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Name;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Value;
    }
    
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class WebRequestInfo {
        /// <summary>
        /// This is a free string that nothing here validates against HTTP method names.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string HttpMethod;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Uri;
        
        /// <summary>
        /// The body travels base64-encoded inside the XML, so 3 bytes become 4 characters. For
        /// example, a 3,000-byte body takes 4,000 characters.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] Data;
        
        /// <summary>
        /// This is kept apart from Headers, and nothing in this class keeps the two consistent if
        /// Headers also carries a Content-Type.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string ContentType;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.WebRequestHeader[] Headers;
    }
    
    [global::System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [global::System.ServiceModel.XmlSerializerFormatAttribute()]
    [global::System.SerializableAttribute()]
    public class HomeSiteInfo {
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string Fqdn;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public string SignInService;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsExistingUpn;
        
        /// <summary>
        /// IsSso and IsEnabled are nullable bools with three states: true, false and not reported.
        /// IsExistingUpn has no third state and reads false when absent.
        /// </summary>
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> IsSso;
        
        [global::System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<bool> IsEnabled;
    }
}
