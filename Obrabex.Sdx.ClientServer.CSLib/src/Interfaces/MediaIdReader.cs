using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Xml.Serialization;

using Obrabex.Sdx.ClientServer.CSLib.cp.v1;


namespace Obrabex.Sdx.ClientServer.CSLib.Interfaces
{
    /// <summary>
    /// As <see cref="MediaId"/> but contains an additional property not serialized by the WCF serializer. Makes it convenient
    /// to read MediaIds from XML and change the MediaId.
    /// When the CP version changes the MediaId class should be copied here and the Webreply endpoint version namespace updated.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://sdx.obrabex.com/namespace/cp/1", Name="MediaId")]
    [XmlRootAttribute(Namespace = "http://sdx.obrabex.com/namespace/cp/1")]
    [XmlSerializerFormat]
    public class MediaIdReader
    {
        [DataMember(IsRequired = true)]
        public Guid MediaGuid { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public Guid? OrganizationId { get; set; }

        [DataMember(IsRequired = false, EmitDefaultValue = false)]
        public string ServerName { get; set; }
    }
}
