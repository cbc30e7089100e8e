/*
 * Data contract naming the user who registered media, with display name, principal name, e-mail
 * address, telephone number and organization details, serialized in the cp/1 namespace. None of
 * the members is marked required.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// The user who registered media.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class CreatorInfo {
        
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
        /// Being a bool, this member reads as false when the element is absent from the received
        /// data.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool OrganizationNameVerified;
    }
}
