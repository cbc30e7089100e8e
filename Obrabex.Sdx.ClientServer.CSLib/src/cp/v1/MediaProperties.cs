/*
 * Data contract for media properties set by the owner, serialized in the cp/1 namespace with the
 * XmlSerializer format. Every member is a public field without logic, and the three timestamps are
 * nullable so each can be absent.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// Properties of registered media that its owner sets: description, validity period,
    /// restrictions, recipients and security label (see also OfflineMediaProperties).
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaProperties {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Description;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> NotBeforeUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> NotAfterUtc;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Nullable<System.DateTime> BurningUtc;
        
        /// <summary>
        /// Either list may be null or empty, and this type does not tell the two cases apart.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public Restriction[] RestrictionList;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public RecipientInfo[] RecipientList;
        
        /// <summary>
        /// The label is carried both by id and by name; the two fields are set independently and
        /// nothing here keeps them in step.
        /// </summary>
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SecurityLabelId;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SecurityLabelName;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DownloadUrl;
    }
}
