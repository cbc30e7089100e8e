using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// Asks for the deletion of the account (Delete true) or withdraws the request (false).
    /// RequestDeletion(null) only reads the state.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class AccountDeletionRequest {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Delete;
    }
}
