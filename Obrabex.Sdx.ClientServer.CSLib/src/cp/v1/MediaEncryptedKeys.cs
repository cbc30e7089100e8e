using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// Media keys issued ahead of registration and the key encryption key that wraps them,
    /// itself encrypted to the user certificate.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaEncryptedKeys {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] KEK;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public MediaEncryptedKey[] Keys;
    }
}
