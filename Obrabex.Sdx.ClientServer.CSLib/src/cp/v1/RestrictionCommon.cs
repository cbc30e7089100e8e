/*
 * Data contract for a restriction carried in a fault detail: an id, its value and whether it is
 * optional, held as public fields with no logic.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// A restriction as a fault detail carries it; see Restriction.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class RestrictionCommon {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Id;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Value;
        
        /// <summary>
        /// Left false when the member is absent from the message.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsOptional;
    }
}
