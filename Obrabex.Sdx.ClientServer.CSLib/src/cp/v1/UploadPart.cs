using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// One part of a multi-part upload: where it starts, how long it is and its MD5 hash.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class UploadPart {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long Offset;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public long Size;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public byte[] Md5Value;
    }
}
