using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// A media key issued ahead of registration, wrapped with the KEK of MediaEncryptedKeys.
    /// KeyType holds an EncryptionAlgorithm value.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaEncryptedKey {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string KeyId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public int KeyType;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] WrappedKeyValue;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime NotAfterUtc;
    }
}
