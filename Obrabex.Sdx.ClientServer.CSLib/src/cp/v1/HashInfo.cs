using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// A hash of media contents, or of one of its parts, with the algorithm that made it.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class HashInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Obrabex.Sdx.ClientServer.CommonData.ClientPolicies.DEMHashAlgorithms Algorithm;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] Value;
    }
}
