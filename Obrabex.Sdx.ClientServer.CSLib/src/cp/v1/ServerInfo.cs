using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// The reply header ServerInfo: the time of the server when it answered.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    [System.Xml.Serialization.XmlRootAttribute("ServerInfo", Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    public class ServerInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime ServerTimeUtc;
    }
}
