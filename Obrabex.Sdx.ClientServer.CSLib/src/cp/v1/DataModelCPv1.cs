/*
 * Defines the version 1 "cp" wire data contracts that a client and its service exchange: requests
 * such as token, access and known-media queries, and replies such as media details, access grants,
 * search pages, account records and site settings. Nearly every type is a bag of public fields or
 * auto-properties marked for DataContractSerializer, and most also carry XmlSerializer attributes
 * so the same shapes can travel through either serializer. Many types implement
 * IExtensibleDataObject, which lets DataContractSerializer keep members this version does not know
 * and write them back out on re-serialization. Only a few types hold logic: WebTokenRequest copies
 * from TokenRequest, Restriction parses, formats and compares a compact text form, MediaAccessInfo
 * reaches its key through a serializer wrapper, and the account types make shallow copies.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// Wire form of a token request; it repeats TokenRequest's three fields and adds CallbackToken,
    /// and it can round-trip unknown members.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class WebTokenRequest : System.Runtime.Serialization.IExtensibleDataObject {
        
        /// <summary>
        /// The [NonSerialized] attribute keeps this out of binary serialization, so unknown members
        /// gathered by DataContractSerializer are dropped if the object goes through a binary
        /// formatter. Only DataContractSerializer fills this field, and it does so through
        /// ExtensionData.
        /// </summary>
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> ExpirationSeconds;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServiceId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TokenType;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CallbackToken;
        
        /// <summary>
        /// DataContractSerializer reads and writes unknown members through this
        /// IExtensibleDataObject property; nothing else in this type touches it.
        /// </summary>
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData{
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
}

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor; once the copying constructor
        /// below exists, this one has to be declared explicitly.
        /// </summary>
        public WebTokenRequest() {
        }
        
        /// <summary>
        /// Copies ServiceId, ExpirationSeconds and TokenType from a TokenRequest. CallbackToken has
        /// no counterpart there, so it stays null until the caller sets it.
        /// </summary>
        public WebTokenRequest(
            TokenRequest request)
        {
            // A null request is accepted and gives an object whose three copied fields are all
            // null, the same as the parameterless constructor.
            this.ServiceId = (request != null ? request.ServiceId : null);
            this.ExpirationSeconds = (request != null ? request.ExpirationSeconds : null);
            this.TokenType = (request != null ? request.TokenType : null);
        }
    }

    /// <summary>
    /// Wire parameters for a web service call: a ServiceType, a free-form Extra string and an
    /// optional user id.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class WebServiceParameters : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ServiceType ServiceType;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Extra;

        /// <summary>
        /// This is nullable, so "no user" is sent as an explicit null. It is not Guid.Empty.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.Guid> UserId;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }
    
    /// <summary>
    /// Full description of one registered media item as it appears in search results. Id, Status,
    /// Properties and Contents are marked IsRequired, so DataContractSerializer throws when any of
    /// them is missing from incoming data.
    /// </summary>
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaInfo : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaId Id;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CommonData.ClientPolicies.DEMType DEMType;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DEMId;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public MediaFlags Flags;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaStatus Status;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaProperties Properties;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaContents Contents;
        
        /// <summary>
        /// Receipts, Events, PendingAccessRequests and RecipientAccessCodes may be absent. When
        /// they are, they deserialize as null, not as empty collections, so readers must check for
        /// null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public MediaReceipt[] Receipts;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public System.Collections.Generic.List<Event> Events;
        
        /// <summary>
        /// This field has no DataMember attribute, so DataContractSerializer never writes or reads
        /// it. It is only a public field, and that is enough for XmlSerializer to include it.
        /// </summary>
        public Nullable<int> PendingAccessRequestsCount;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public AccessRequest[] PendingAccessRequests;

        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public RecipientAccessCode[] RecipientAccessCodes;

        /// <summary>
        /// This is a non-nullable DateTime, so when it is absent from the data it comes back as
        /// DateTime.MinValue, not as "unknown". LastAccessUtc and LastUpdateUtc use null for that.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime RegistrationUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> LastAccessUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> LastUpdateUtc;
        
        /// <summary>
        /// With EmitDefaultValue = false, a null CreatorInfo is left out of the output entirely;
        /// the receiver then sees null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public CreatorInfo CreatorInfo;
        
        /// <summary>
        /// This is not marked EmitDefaultValue = false, so Guid.Empty is written out explicitly,
        /// unlike the nullable or reference members around it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public System.Guid CreatorId;

        /// <summary>
        /// The classification policy travels as a raw XML element, and the serializer embeds it
        /// as-is; this type does not parse or check it.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public System.Xml.Linq.XElement ClassificationPolicy;

        /// <summary>
        /// When CanUpdate is null it is left out of the output, which keeps it apart from any
        /// explicit CanUpdateOptions value.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public CanUpdateOptions? CanUpdate;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }

    /// <summary>
    /// Name = "NV" renames the contract, so on the wire this type appears as NV, not NameValuePair.
    /// Changing that name breaks compatibility with peers that expect NV.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name = "NV")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class NameValuePair {
        
        /// <summary>
        /// Name is required, and Value may be missing or null. The type does not implement
        /// IExtensibleDataObject, so members it does not know are dropped on read.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public string Name;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value;
        
        public NameValuePair() {
        }
    }

    /// <summary>
    /// One history entry: a UTC timestamp, a numeric event code, positional insert strings and
    /// extra name/value pairs. It is used both in MediaInfo.Events and in MediaSearchHistoryResult.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class Event : System.Runtime.Serialization.IExtensibleDataObject {

        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        /// <summary>
        /// TimeUtc and EventCode are both required. A DateTime or int cannot be null, so they are
        /// always written, even at their default values.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public System.DateTime TimeUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public int EventCode;
        
        /// <summary>
        /// Inserts is ordered. Its meaning is positional and is not tied to names the way the Extra
        /// pairs are.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Inserts;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public NameValuePair[] Extra;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }
    
    /// <summary>
    /// Request to open a media item. It does not implement IExtensibleDataObject, so unknown
    /// incoming members are lost.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaAccessRequest {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public MediaId MediaId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] AcceptedPolicyIds;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RecipientInfo[] IntendedRecipients;
        
        /// <summary>
        /// PacketId is nullable and PacketData is a byte array, so either one may be left out
        /// independently. This type does not check whether they agree.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.Guid> PacketId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] PacketData;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] RequestIntents;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string RecipientAccessCode;
    }
    
    /// <summary>
    /// Query asking whether a media item is known, narrowed by flags and optional date, subject,
    /// sender and recipient details. DateUtc is null when no date is given.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class IsKnownMediaRequest {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public MediaId MediaId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public IsKnownMediaFlags Flags;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> DateUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Subject;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Sender;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RecipientInfo[] IntendedRecipients;
    }
    
    /// <summary>
    /// A single restriction as an id with an optional value, plus a flag saying whether it is
    /// optional. The text form is "id", "id=value", or either one prefixed with "!" to mark it as
    /// not optional. Two restrictions are equal when Id and Value match, whatever their IsOptional
    /// flags.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class Restriction {
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public string Id;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public string Value;
        
        /// <summary>
        /// Because of EmitDefaultValue = false, IsOptional is written only when it is true. An
        /// object read back from data without this member has IsOptional = false, since
        /// deserialization does not run the constructors that would otherwise default it to true.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public bool IsOptional;
        
        /// <summary>
        /// Leaves every field at its default: Id and Value are null and IsOptional is false.
        /// </summary>
        public Restriction() {
        }
        
        /// <summary>
        /// Note that isOptional defaults to true here, while a field left unset in the
        /// parameterless constructor is false.
        /// </summary>
        public Restriction(string id, string value, bool isOptional = true) {
            this.Id = id;
            this.Value = value;
            this.IsOptional = isOptional;
        }
        
        /// <summary>
        /// Parses the text form. Examples: "!a=b" gives IsOptional false, Id "a" and Value "b"; "a"
        /// gives IsOptional true, Id "a" and Value null.
        /// </summary>
        public Restriction(string idAndValue) {
            // On null input the constructor returns before setting anything, so the result matches
            // the parameterless constructor: Id and Value are null and IsOptional is false.
            if (idAndValue == null) return;

            // Only one leading "!" is removed, so "!!a" gives IsOptional false and Id "!a".
            if (idAndValue.StartsWith("!"))
            {
                this.IsOptional = false;
                idAndValue = idAndValue.Substring(1);
            }
            else
            {
                this.IsOptional = true;
            }

            // The split happens at the first '=' only, so "a=b=c" gives Id "a" and Value "b=c".
            var equalIndex = idAndValue.IndexOf('=');
            // Without '=' the whole remainder becomes Id and Value stays null. This is different
            // from "a=", which yields an empty-string Value.
            if (equalIndex == -1)
            {
                this.Id = idAndValue;
            }
            else
            {
                // An input such as "=b" produces an empty Id and Value "b". No check here rejects
                // an empty Id.
                this.Id = idAndValue.Substring(0, equalIndex);
                this.Value = idAndValue.Substring(equalIndex + 1);
            }
        }

        /// <summary>
        /// Produces the same text form the parsing constructor reads, so parsing the result yields
        /// the same Id, Value and IsOptional. For example, IsOptional false, Id "a" and Value "b"
        /// give "!a=b".
        /// </summary>
        public override string ToString()
        {
            // A null Value adds nothing, because concatenating a null string yields "". An empty
            // Value gives "a=", which keeps the distinction between null and empty when parsed
            // back. A null Id also becomes "", so an object built from null prints as "!".
            return (this.IsOptional ? String.Empty : "!") + this.Id + (this.Value == null ? null : "=" + this.Value);
        }
        
        /// <summary>
        /// Accepts any Restriction, including a derived type, through the "as" cast. A null
        /// argument or a different type returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as Restriction;
            if (other == null) return false;

            // IsOptional is deliberately left out of the comparison, so "!a=b" equals "a=b".
            // String equality here is ordinal and case-sensitive.
            return this.Id == other.Id && this.Value == other.Value;
        }

        /// <summary>
        /// Consistent with Equals: it also ignores IsOptional, so equal restrictions always hash
        /// alike and can share dictionary or set slots.
        /// </summary>
        public override int GetHashCode()
        {
            // Null maps to the empty string before hashing, so null and "" hash the same; Equals
            // still tells them apart. The sum of the two hashes wraps around silently on overflow
            // in the default unchecked context.
            return (this.Id ?? String.Empty).GetHashCode() + (this.Value ?? String.Empty).GetHashCode();
        }
    }
    
    /// <summary>
    /// Information for replying through the web access service: the service URL, a reply token, the
    /// user id and a non-nullable expiry time. XmlRoot sets the namespace used when this type is
    /// the root of an XmlSerializer document.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public class MediaReplyInfo : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WebAccessServiceUrl;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ReplyToken;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid UserId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ExpirationUtc;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }
    
    /// <summary>
    /// Holds only a free-form Extra string and any unknown members. Unlike the neighbouring
    /// contracts, it has no XmlSerializerFormat attribute.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public class ServiceParameters : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Extra;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }
    
    /// <summary>
    /// Location, token and user id of a service session. ExpirationUtc is nullable here, so a
    /// missing expiry comes through as null, where MediaReplyInfo would give DateTime.MinValue.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public class ServiceInfo : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServiceLocation;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Token;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid UserId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> ExpirationUtc;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }
    
    /// <summary>
    /// <p>Represents information about a piece of confidential data. An object of this class
    /// is returned when a session has been obtained for accessing the data, along with
    /// information (restrictions) limiting which Client Libraries can use the session.</p>
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public class MediaAccessInfo : System.Runtime.Serialization.IExtensibleDataObject {
        
        /// <summary>
        /// As in the other contracts, unknown members kept here are skipped by binary
        /// serialization.
        /// </summary>
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;

        /// <summary>
        /// Required. Deserialization fails without it, so every access reply names the media it
        /// refers to.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaId Id;
        
        /// <summary>
        /// Status of the media itself.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaStatus Status;
        
        /// <summary>
        /// Message that might be customized by SDX Web to help the end user.
        /// Client Library will pass this value to its client application.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public string UserMessage;

        /// <summary>
        /// Restrictions travel as Restriction objects, not as their "!id=value" text. Their
        /// IsOptional flag is written only when true.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Restriction[] RestrictionList;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public HashInfo[] HashInfo;
        
        /// <summary>
        /// When null, no cache-until time is given; any caching decision is left to the reader.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public System.Nullable<System.DateTime> CacheUntilUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public UserInfo UserInfo;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public CreatorInfo CreatorInfo;
        
        /// <summary>
        /// EmitDefaultValue = false means a value of 0 is not written, and a missing member reads
        /// back as 0, so 0 and absent cannot be told apart.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public int Sensitivity;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string ClassificationDisplayName;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public MediaReplyInfo ReplyInfo;

        /// <summary>
        /// False is omitted on the wire and reads back as false. The same holds for
        /// PermittedRecipientsSet, which is a separate flag from the PermittedRecipients array.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public bool UseFromExclusively;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public HashInfo DirectoryHash;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public DateTime? RegistrationUtc;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public bool PermittedRecipientsSet;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public RecipientInfo[] PermittedRecipients;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public RecipientInfo From;

        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string WatermarkText;

        /// <summary>
        /// Nullable, so a missing opacity is null and is not confused with an explicit 0.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public int? WatermarkOpacity;

        /// <summary>
        /// Passes straight through to KeySerializer.Secret, so it needs KeySerializer to be
        /// non-null. XmlIgnore keeps this property out of XmlSerializer output, and without a
        /// DataMember attribute DataContractSerializer skips it too. The key reaches the wire only
        /// through KeySerializer.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public Obrabex.Common.Crypto.Secret Key {
            get {
                return this.KeySerializer.Secret;
            }
            set {
                this.KeySerializer.Secret = value;
            }
        }

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
        
        /// <summary>
        /// Carries the key on the wire. Both the XmlElement name and the DataMember name are "Key",
        /// so the element is called Key under either serializer, while the property of that name
        /// stays unserialized. The field initializer runs only when the object is built through a
        /// constructor.
        /// </summary>
        [System.Xml.Serialization.XmlElementAttribute("Key")]
        [System.Runtime.Serialization.DataMemberAttribute(Name = "Key")]
        public Obrabex.Common.Crypto.SecretSerializerXmlBinary KeySerializer = new Obrabex.Common.Crypto.SecretSerializerXmlBinary();
        
        /// <summary>
        /// The default is -1, not 0, so a constructed object that never receives a size still
        /// writes -1. With EmitDefaultValue = false only 0 is omitted, and an object deserialized
        /// by DataContractSerializer without this member holds 0, because field initializers do not
        /// run in that path.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public long MediaSize = -1;
    }
    
    /// <summary>
    /// One page of media search results. TotalRecords and the registration bounds are omitted when
    /// null, so a reply without them carries only Status and Data.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaSearchResult : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaSearchResultStatus Status;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.List<MediaInfo> Data;

        /// <summary>
        /// This count is separate from Data.Count, so it can describe more records than the page
        /// actually returns.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public int? TotalRecords;

        /// <summary>
        /// RegistrationUtcMin and RegistrationUtcMax are both nullable and both omitted when null,
        /// so either bound can be missing independently.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public DateTime? RegistrationUtcMin;

        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public DateTime? RegistrationUtcMax;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }

    /// <summary>
    /// Same shape as MediaSearchResult, but it pages Event entries instead of media, and its bounds
    /// are on event time.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaSearchHistoryResult : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public MediaSearchResultStatus Status;
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false)]
        public System.Collections.Generic.List<Event> Events;

        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public int? TotalRecords;

        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public DateTime? EventUtcMin;

        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public DateTime? EventUtcMax;

        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }
    }
    
    /// <summary>
    /// Public identity details of a user. It does not implement IExtensibleDataObject, so members
    /// it does not know are dropped.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class UserInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserPrincipalName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailAddress;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool OrganizationNameVerified;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationCode;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid UserId;
    }
    
    /// <summary>
    /// Captcha challenge: image bytes, a cookie string that travels with the answer, and a
    /// description.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class CaptchaInfo {
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] Image;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Cookie;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description;
        
        public CaptchaInfo() {
        }
    }
    
    /// <summary>
    /// The answer to a challenge. Its Cookie pairs it with the CaptchaInfo the client received.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class CaptchaInput {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Cookie;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Text;
    }
    
    /// <summary>
    /// Account details sent at registration. UserAccountInfo extends it with server-assigned
    /// identity and role fields.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class UserRegistrationInfo : System.Runtime.Serialization.IExtensibleDataObject {
        
        [System.NonSerialized()]
        private System.Runtime.Serialization.ExtensionDataObject _extensionData;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserPrincipalName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailAddress;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationName;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TelephoneNumber;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string GivenName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string MiddleName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Surname;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Country;

        /// <summary>
        /// A plain Int32 flag field. This type does not define or check which bits are valid.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Int32 EmailNotificationFlags;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WebReaderReturnToken;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WebReaderOriginalSubject;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SignInUrl;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> AccountExpirationUtc;
        
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this._extensionData;
            }
            set {
                this._extensionData = value;
            }
        }

        /// <summary>
        /// MemberwiseClone copies field by field, so the copy shares strings and the ExtensionData
        /// object with the original. The runtime type is preserved, which means that calling this
        /// on a UserAccountInfo held as its base type still returns a UserAccountInfo.
        /// </summary>
        public UserRegistrationInfo ShallowCopy() {
            return (UserRegistrationInfo) this.MemberwiseClone();
        }
    }
    
    /// <summary>
    /// Client-side token request. WebTokenRequest copies these three fields to build its wire form.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class TokenRequest {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Nullable<int> ExpirationSeconds;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServiceId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TokenType;
    }
    
    /// <summary>
    /// Describes an issued token: the user name, the service id and a non-nullable expiry.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class TokenInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Username;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ServiceId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ExpirationUtc;
    }
    
    /// <summary>
    /// One registered client device. LastUsedAtUtc is null when there is no last-use time.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class DeviceInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DeviceId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ClientType;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Version;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string IPAddress;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime IssuedAtUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> LastUsedAtUtc;
    }
    
    /// <summary>
    /// A full account record. It inherits every registration field and the ExtensionData
    /// round-tripping from UserRegistrationInfo, and adds server-side identity, organization, type,
    /// directory names, roles and wildcard groups.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class UserAccountInfo : UserRegistrationInfo {
        
        /// <summary>
        /// UserId, OrganizationCode and OrganizationNameVerified are declared here, not in the base
        /// type. OrganizationName is inherited.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid UserId;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.Guid> OrganizationId;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationCode;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool OrganizationNameVerified;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public UserAccountType Type;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserDn;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationDn;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Roles;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public WildcardGroup[] Wildcards;

        /// <summary>
        /// The "new" modifier hides the base ShallowCopy only for callers holding a UserAccountInfo
        /// reference; a base-typed reference calls the base method. Either way the clone shares the
        /// Roles and Wildcards arrays with the original, so changing an element in one changes it
        /// in the other.
        /// </summary>
        public new UserAccountInfo ShallowCopy() {
            return (UserAccountInfo) this.MemberwiseClone();
        }
    }

    /// <summary>
    /// A question and answer pair, declared as auto-properties. DataContractSerializer uses their
    /// compiler-generated backing fields through the property accessors.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class SecurityQuestion {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Question { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Answer { get; set; }

        public SecurityQuestion() {
        }
        
        /// <summary>
        /// Stores both values as given; null or empty strings are not rejected.
        /// </summary>
        public SecurityQuestion(string question, string answer) {
            this.Question = question;
            this.Answer = answer;
        }
    }
    
    /// <summary>
    /// A single password rule: a pattern and two counts. The type itself enforces nothing about how
    /// the counts relate or whether the pattern is valid.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class PasswordConstraint {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Pattern;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int MinCount;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int MaxCount;
    }
    
    /// <summary>
    /// Password policy shown to a user: a note, a list of constraints, and how many security
    /// questions to ask out of the offered Questions.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class PasswordPolicyInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserNote;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public PasswordConstraint[] PasswordConstraints;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int NumberOfQuestionsToAsk;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Questions;
    }
    
    /// <summary>
    /// A mailing list offered to a user. Mask is an int and IsSelected marks the user's choice;
    /// this type does not check that masks from different lists do not overlap.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MailingListInfo {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Name { get; set; }

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int Mask { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsSelected { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string CsvField { get; set; }
    }
    
    /// <summary>
    /// Wildcard strings grouped by the organization id they belong to.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class WildcardGroup {

        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid OrganizationId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] Wildcards;
    }
    
    /// <summary>
    /// Site-wide settings sent to clients: terms and conditions, mailing lists, the web access URL,
    /// the sender of activation emails, and the supported culture names.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class SiteInformation {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TermsAndConditionsName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TermsAndConditionsUri;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public MailingListInfo[] MailingLists;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string WebAccessUrl;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ActivationEmailFrom;

        [System.Runtime.Serialization.DataMemberAttribute()]
        public string[] SupportedCultures;
    }
}
