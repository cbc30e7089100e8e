/*
 * Describes one file or folder entry for XML exchange, mapping every field to an attribute of an
 * <entry> element. ToString produces that element as a string through one shared serializer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    [XmlRoot("entry")]
    public class LftManifestEntry
    {
        /// <summary>
        /// Built once and reused, because constructing an XmlSerializer for a type is costly.
        /// </summary>
        private static XmlSerializer s_xml = new XmlSerializer(typeof(LftManifestEntry));
        
        [XmlAttribute("data-folder")]
        public bool IsFolder;

        [XmlAttribute("data-path")]
        public string Path;

        [XmlAttribute("data-fullpath")]
        public string FullPath;

        [XmlAttribute("data-name")]
        public string Name;

        [XmlAttribute("data-url")]
        public string Url;

        [XmlAttribute("data-attributes")]
        public uint Attributes;

        [XmlAttribute("data-nodeid")]
        public uint NodeId;

        [XmlAttribute("data-parentid")]
        public uint ParentId;

        [XmlAttribute("data-created")]
        public DateTime CreationTimeUtc;

        [XmlAttribute("data-modified")]
        public DateTime ModificationTimeUtc;

        [XmlAttribute("data-accessed")]
        public DateTime LastAccessTimeUtc;

        /// <summary>
        /// XmlSerializer writes byte arrays as base64 text inside the attribute.
        /// </summary>
        [XmlAttribute("data-hash")]
        public byte[] Hash;

        [XmlAttribute("data-dir-extra")]
        public byte[] Extra;

        /// <summary>
        /// With DefaultValue(-1) the serializer omits the attribute while Length is -1, and the
        /// initializer leaves -1 when the attribute is missing on read.
        /// </summary>
        [XmlAttribute("data-length")]
        [DefaultValue(-1)]
        public long Length = -1L;

        [XmlAttribute("data-stream-extra")]
        [DefaultValue(0)]
        public uint StreamExtra;

        public override string ToString()
        {
            var ns = new System.Xml.Serialization.XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops the serializer adding
            // xmlns:xsi and xmlns:xsd declarations. Together with OmitXmlDeclaration, the result
            // is a bare <entry .../> element.
            ns.Add("", "");

            var sw = new StringWriter();
            var xw = System.Xml.XmlWriter.Create(sw, new System.Xml.XmlWriterSettings() { OmitXmlDeclaration = true });

            s_xml.Serialize(xw, this, ns);
            // Flush pushes any buffered output into the StringWriter before it is read.
            xw.Flush();

            return sw.ToString();
        }
    }
}
