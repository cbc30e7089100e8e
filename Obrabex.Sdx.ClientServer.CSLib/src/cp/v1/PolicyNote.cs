using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// A note that a user must read, and may have to accept or answer, before accessing media.
    /// Text holds the note as a MIME message; a note with a Question is answered, and the answer
    /// is checked against ValidationPattern after the Normalizations; ValidationHint tells what a valid answer is, and
    /// UseSystemPasswordChar hides the answer as it is typed.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class PolicyNote {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Id;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<int> OrdinalId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Title;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Text;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string BodyHtml;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string AcceptText;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DenyText;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsOptional;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsAccepted;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsLegacy;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool IsAcceptCacheable;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Question;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ValidationPattern;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ValidationHint;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool UseSystemPasswordChar;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public AnswerNormalizations Normalizations;
    }
}
