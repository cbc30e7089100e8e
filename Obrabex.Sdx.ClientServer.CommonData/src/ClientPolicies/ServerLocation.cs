/*
 * Describes one server endpoint as a URI plus an authentication type and optional credentials. It
 * is serialized to XML with the URI carried as a string. UriString is that serialized form: its
 * getter writes the absolute escaped URI, and its setter parses one back into Uri. DeepCopy gives
 * an independent copy, and GetDefaultPortFromProtocol maps an UploadProtocol to its usual port.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public class ServerLocation
    {
        /// <summary>
        /// Url of the server, never null after deserialization.
        /// </summary>
        [XmlIgnore]
        public Uri Uri
        {
            get; set;
        }
        /// <summary>
        /// serialization only
        /// </summary>
        [XmlElement("Uri")]
        public string UriString
        {
            get
            {
                if (Uri != null)
                {
                    return Uri.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                // new Uri throws on a null or relative string, so a URI element without a scheme
                // fails deserialization instead of leaving Uri unset.
                this.Uri = new Uri(value);
            }
        }

        [XmlElement("AuthType")]
        public SdxAuthenticationType AuthenticationType { get; set; }

        [XmlElement("Credentials")]
        public SdxNetworkCredential Credentials { get; set; }     // can be null

        public ServerLocation DeepCopy()
        {
            // The Uri is rebuilt from its escaped absolute text, and Credentials are copied
            // through their own DeepCopy, so neither object is shared with this instance.
            return new ServerLocation
            {
                AuthenticationType = this.AuthenticationType,
                Uri = this.Uri == null ? null : new Uri(this.Uri.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped)),
                Credentials = this.Credentials == null ? null : this.Credentials.DeepCopy(),
            };
        }

        public override string ToString()
        {
            return string.Format("ServerLocation(Uri={0}, AuthType={1}, Cred={2}",
                Uri == null ? "<null>" : Uri.GetComponents(UriComponents.AbsoluteUri, UriFormat.UriEscaped),
                AuthenticationType, Credentials == null ? "<null>" : Credentials.ToString());
        }

        /// <summary>
        /// Ftps and Ftpes both map to 21 here, and Sftp yields 22. Multipart, Unknown and any other
        /// value give -1.
        /// </summary>
        public static int GetDefaultPortFromProtocol(UploadProtocol protocol)
        {
            switch (protocol)
            {
                case UploadProtocol.Ftp:
                case UploadProtocol.Ftps:
                case UploadProtocol.Ftpes:
                    return 21;
                case UploadProtocol.Sftp:
                    return 22;
                case UploadProtocol.Http:
                    return 80;
                case UploadProtocol.Https:
                    return 443;
                default:
                    return -1;
            }
        }
    }
}
