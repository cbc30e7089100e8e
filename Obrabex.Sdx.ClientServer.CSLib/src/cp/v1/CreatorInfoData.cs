/*
 * Data contract with the same seven members as CreatorInfo. It is the type of
 * CPFaultDetails.CreatorInfo, so a fault detail carries the registering user under this separate
 * contract in the cp/1 namespace.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// The user who registered media, as a fault detail carries it.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class CreatorInfoData {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserPrincipalName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string EmailAddress;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string TelephoneNumber;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OrganizationCode;
        
        /// <summary>
        /// Being a bool, this member reads as false when the element is absent, as in CreatorInfo.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool OrganizationNameVerified;
    }
}
