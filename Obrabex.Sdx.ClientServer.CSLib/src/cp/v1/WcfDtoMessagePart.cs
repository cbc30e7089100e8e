using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    [Serializable]
    [DataContract(Namespace = "http://sdx.vendor.example/namespace/data/1")]
    [XmlSerializerFormat]
    public class SynchronisationVersion
    {
        [DataMember]
        public string AccountVersion;
        [DataMember]
        public string EEVersion;
        [DataMember]
        public string SettingsVersion;
        [DataMember]
        public string PoliciesVersion;
        [DataMember(EmitDefaultValue = false)]
        public string[] Options;
    }

    [Serializable]
    [DataContract(Namespace = "http://sdx.vendor.example/namespace/data/1")]
    [XmlSerializerFormat]
    public class BillingInfo
    {
        [DataMember]
        public BillingLevel BillingLevel;
        [DataMember]
        public decimal? Balance;
        [DataMember]
        public string CurrencyCode;
        [DataMember]
        public bool IsSuspended;
    }

    [Serializable]
    [DataContract(Namespace = "http://sdx.vendor.example/namespace/data/1")]
    [XmlSerializerFormat]
    public class SynchronisationUpdate
    {
        [DataMember]
        public SynchronisationVersion Version { get; set; }
        [DataMember]
        public DateTime TimeStampUtc { get; set; }  // this is when the server's database was last updated, so this is same for all
        [DataMember]
        public DateTime RefreshAfterUtc { get; set; }  // this is specific to this client's set of policies, so this varies with authentication date and renewal period.
        [DataMember]
        public int RetryPeriodSec { get; set; }
        [DataMember]
        public BillingInfo BillingInfo { get; set; }

        [DataMember]
        public byte[] UserSettings { get; set; }    // this should be sent regardless of whether the version matches, if options is set..
        [DataMember]
        public byte[] EE { get; set; }              // this should be sent regardless of whether the version matches, if options is set.

        [DataMember]
        public UserAccountInfo AccountInformation { get; set; } // Account Information

        [DataMember]
        public System.Collections.Generic.List<EncodedPolicy> NewPolicies { get; set; }
        [DataMember]
        public System.Collections.Generic.List<string> RemovePolicyIds { get; set; }

        [DataMember]
        public DateTime? PreviousSyncAtUtc { get; set; }

        [DataMember]
        public int FailedLoginsCount { get; set; }
        [DataMember]
        public DateTime? LastFailedLoginAtUtc { get; set; }

        [DataMember]
        public bool MustChangePassword { get; set; }
    }

    [Serializable]
    [DataContract(Namespace = "http://sdx.vendor.example/namespace/data/1")]
    [XmlSerializerFormat]
    public class EncodedPolicySet
    {
        public System.Collections.Generic.List<EncodedPolicy> Policies;
    }

    [Serializable]
    [DataContract(Namespace = "http://sdx.vendor.example/namespace/data/1")]
    [XmlSerializerFormat]
    public class EncodedPolicy
    {
        [DataMember(IsRequired = true)]
        public string PolicyType { get; set; }   // only one instance of each type can exist

        [DataMember(IsRequired = true)]
        public PolicyStorageType StorageType { get; set; }

        [DataMember(IsRequired = true)]
        public string Id { get; set; }   // unique identifier for cross references

        [DataMember(IsRequired = false)]
        public byte[] Data { get; set; }   // Present if the storage type is not None
    }

}
