using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// The detail of every fault of the service. Faults are written by the data contract
    /// serializer, so the members are data members; the code and sub code of the fault are in the
    /// SOAP fault code (see CPFaultCode and CPFaultSubCode).
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class CPFaultDetails {
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string Details;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CPSuggestedFaultActions SuggestedActions;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public CreatorInfoData CreatorInfo;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public AsRecipientInfo AsRecipientInfo;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public string[] RequiredPolicyNotes;
        
        [System.Runtime.Serialization.DataMemberAttribute(EmitDefaultValue = false)]
        public RestrictionCommon[] RestrictionList;
    }
}
