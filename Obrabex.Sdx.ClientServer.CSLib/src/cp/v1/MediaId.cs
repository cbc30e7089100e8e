using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1 {
    
    /// <summary>
    /// Identifies registered media: the media GUID, optionally the organization and the server.
    /// The text form is guid[:organization][@server], as in web access links; ToString writes it
    /// and the string constructor reads it (also with '|', '#' or '_' before the organization).
    /// </summary>
    [System.Serializable()]
    [System.Runtime.Serialization.DataContractAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [System.ServiceModel.XmlSerializerFormatAttribute()]
    public class MediaId {
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = true)]
        public System.Guid MediaGuid { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public System.Nullable<System.Guid> OrganizationId { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired = false, EmitDefaultValue = false)]
        public string ServerName { get; set; }
        
        public MediaId() {
        }
        
        public MediaId(string mediaId) {
            mediaId = mediaId.Trim();
            var at = mediaId.IndexOf('@');
            if (at != -1) {
                this.ServerName = mediaId.Substring(at + 1);
                mediaId = mediaId.Substring(0, at);
            }
            var org = mediaId.IndexOfAny(new[] { ':', '|', '#', '_' });
            if (org != -1) {
                this.OrganizationId = Guid.Parse(mediaId.Substring(org + 1));
                mediaId = mediaId.Substring(0, org);
            }
            this.MediaGuid = Guid.Parse(mediaId);
        }
        
        public override string ToString() {
            return this.MediaGuid.ToString()
                + (this.OrganizationId.HasValue ? ":" + this.OrganizationId.Value.ToString() : String.Empty)
                + (String.IsNullOrEmpty(this.ServerName) ? String.Empty : "@" + this.ServerName);
        }
    }
}
