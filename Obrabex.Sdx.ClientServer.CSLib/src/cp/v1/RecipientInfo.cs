/*
 * Serializable pair of a recipient filter and a display name, with a constructor that sets both.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// A recipient of media: an address or address filter, with a display name.
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class RecipientInfo {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Filter;
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string DisplayName;
        
        /// <summary>
        /// Parameterless constructor, which the XmlSerializer needs in order to create instances
        /// while reading.
        /// </summary>
        public RecipientInfo() {
        }
        
        /// <summary>
        /// Stores both values exactly as given, without trimming or checking for null.
        /// </summary>
        public RecipientInfo(string filter, string displayName) {
            this.Filter = filter;
            this.DisplayName = displayName;
        }
    }
}
