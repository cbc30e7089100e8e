/*
 * Data contract for one pending access request, serialized in the cp/1 namespace: its Guid id,
 * creation time, requesting user and free-text message.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// A pending request of a user for access to media.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class AccessRequest {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid RequestId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime CreatedUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public UserInfo From;
        
        /// <summary>
        /// A plain string member, so it may be null.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message;
    }
}
