/*
 * Turns upload settings into concrete names and addresses, and copies those settings.
 * UploadTemplateExpander fills the placeholders in a template through TemplateExpander.Expand,
 * using its SwitchId, MediaLabel, MediaId and UserId, timestamps fixed when the expander is built,
 * or random hex. GetDownloadUrl expands the download template, or falls back to the server URI. It
 * then expands and normalizes the package filename and joins the two with CombineUrl.
 * UploadLocation says where a package goes, maps URI schemes to UploadProtocol and back, and hands
 * out copies; CompleteCredentials also fills in missing credentials from a provider.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    public class UploadTemplateExpander
    {
        public string SwitchId
        {
            get; set;
        }
        public string MediaLabel
        {
            get; set;
        }
        public Guid MediaId
        {
            get; set;
        }
        public Guid UserId
        {
            get; set;
        }

        /// <summary>
        /// Replaces every character that is not a letter, a digit or one of _ . - @ # with an
        /// underscore, so the length stays the same: "Q3 report/v2" becomes "Q3_report_v2". The
        /// input must not be null, so SwitchId has to be set before a template uses switchid.
        /// </summary>
        private static string normalize(string r)
        {
            char[] rn = r.ToCharArray();
            for (int i = 0; i < rn.Length; ++i)
            {
                if (!(char.IsLetterOrDigit(rn[i]) || "_.-@#".IndexOf(rn[i]) != -1))
                    rn[i] = '_';
            }
            return (new string(rn)).Trim();
        }

        /// <summary>
        /// A null or empty filename returns uri as given. For http and https, a uri with no slash
        /// after its scheme prefix gets "/" plus the URI-escaped name, so a bare host plus "a
        /// b.sdx" gives host/a%20b.sdx. A uri ending in =, /, ? or &amp; gets the data-escaped name
        /// appended. Any other http uri comes back without the name. Other schemes get a separator
        /// and then the URI-escaped name.
        /// </summary>
        public static string CombineUrl(string uri, string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                bool isHttp = uri.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
                bool isHttps = uri.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
                if (isHttp || isHttps)
                {
                    // URI is probably a web-based server, use an overload for Download
                    int start = isHttps ? 8 : 7;
                    // start is the length of the scheme prefix, 7 or 8, so only slashes after "//"
                    // count as a path.
                    if (!(uri.Substring(start).Contains("/")))           // URI isn't of format 'scheme://host/...'
                        uri = uri + "/" + Uri.EscapeUriString(filename);  // Append server file path
                    else if (uri.EndsWith("=", StringComparison.Ordinal) ||     // Catch post vars
                      uri.EndsWith("/", StringComparison.Ordinal) ||        // HTTP <Get> method end with a '/'
                      uri.EndsWith("?", StringComparison.Ordinal) ||      // HTTP <Post> method end with a '?'
                      uri.EndsWith("&", StringComparison.Ordinal))        // HTTP <Post> method end with a '&'
                    {
                        // EscapeDataString also escapes reserved characters such as / ? & =, so a
                        // name appended after ?file= cannot split the query; EscapeUriString on
                        // the other paths leaves those characters alone.
                        uri += Uri.EscapeDataString(filename);   // Append only packagename to URI
                    }
                }
                else
                {
                    // Either slash or backslash counts as an existing separator, so a base ending
                    // in .../in becomes .../in/ plus the name, and one ending in a backslash gets
                    // no extra slash.
                    if (!uri.EndsWith("/", StringComparison.Ordinal) && !uri.EndsWith("\\", StringComparison.Ordinal))
                        uri += "/";
                    uri += Uri.EscapeUriString(filename);
                }
            }
            return uri;
        }

        /// <summary>
        /// The download template is expanded without normalization, so its slashes and colons
        /// survive. The package filename is normalized. With no template, location.Server must be
        /// non-null and its UriString is used. A null PackageFilenameTemplate expands to an empty
        /// name, and CombineUrl then returns the base unchanged.
        /// </summary>
        public string GetDownloadUrl(UploadLocation location)
        {
            string templateExpanded;

            if (!string.IsNullOrEmpty(location.DownloadUrlTemplate))
            {
                templateExpanded = ExpandTemplate(location.DownloadUrlTemplate, false);
            }
            else
            {
                templateExpanded = location.Server.UriString;
            }
            return CombineUrl(templateExpanded, ExpandTemplate(location.PackageFilenameTemplate, true));
        }

        /// <summary>
        /// Placeholder names match case-insensitively, and a null template counts as empty. label
        /// keeps at most 32 characters before normalization. mediaid and guid give 32 hex digits
        /// without hyphens; sguid and suserid give the last 16. time and utctime give 14 digits
        /// from year to second, and date and utcdate give 8. An unknown name comes back as the bare
        /// name. With normalizeFilename the whole result is normalized again, so literal slashes in
        /// the template also become underscores.
        /// </summary>
        public string ExpandTemplate(string template, bool normalizeFilename)
        {
            string altered = TemplateExpander.Expand(template == null ? string.Empty : template,
                e =>
                {
                    switch (e.ToLowerInvariant())
                    {
                        case "switchid":
                            return normalize(this.SwitchId);
                        case "label":
                            string label = this.MediaLabel ?? string.Empty;
                            return normalize(label.Length > 32 ? label.Substring(0, 32) : label);
                        case "mediaid":
                        case "guid":
                            return this.MediaId.ToString("N");
                        case "sguid":
                            return this.MediaId.ToString("N").Substring(16); // Short ID
                        case "userid":
                            return this.UserId.ToString("N");
                        case "suserid":
                            return this.UserId.ToString("N").Substring(16);
                        case "utctime":
                            return _utcnow.ToString("yyyyMMddHHmmss");
                        case "time":
                            return _now.ToString("yyyyMMddHHmmss");
                        case "utcdate":
                            return _utcnow.ToString("yyyyMMdd");
                        case "date":
                            return _now.ToString("yyyyMMdd");
                        default:
                            // REM: example: %{r10}
                            int randomCharLength;
                            // r followed by an integer gives that many hex characters from a new
                            // GUID. r10 gives 10 and r7 rounds down to 6. A negative count gives
                            // an empty string, and counts above 32 are capped because the GUID
                            // text has only 32 characters. A bare r, or r followed by a
                            // non-number, takes the else branch.
                            if (e.ToLowerInvariant().StartsWith("r") && e.Length > 1 && int.TryParse(e.Substring(1), out randomCharLength))
                            {
                                randomCharLength &= ~1;    // Nearest even number
                                if (randomCharLength < 0)
                                    randomCharLength = 0;
                                if (randomCharLength > 32)
                                    randomCharLength = 32;
                                return Guid.NewGuid().ToString("n").Substring(0, randomCharLength);
                            }
                            else
                            {
                                return e;
                            }
                    }
                });
            if (normalizeFilename)
            {
                altered = normalize(altered);
            }
            return altered;
        }

        // REM: This is used to simplify testing.
        private DateTime _now = DateTime.Now.ToLocalTime();
        /// <summary>
        /// Both times are read once, when the expander is built, so the download URL and the
        /// filename from one instance show the same moment; _utcnow comes from its own read of
        /// DateTime.Now.
        /// </summary>
        private DateTime _utcnow = DateTime.Now.ToUniversalTime();
    }

    /// <summary>
    /// On XML deserialization, the Id stored in the document replaces the fresh Id that the
    /// constructor assigned.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public sealed class UploadLocation
    {
        /// <summary>
        /// Not-null unique ID, this identifies this location on the server.
        /// </summary>
        public Guid Id
        {
            get;
            set;
        }

        /// <summary>
        /// The server to upload to
        /// </summary>
        public ServerLocation Server
        {
            get; set;
        }

        /// <summary>
        /// Url of the proxy server, can be null
        /// </summary>
        public ServerLocation Proxy
        {
            get; set;
        }

        /// <summary>
        /// can be null. Applied for HTTP/HTTPS uploads only.
        /// </summary>
        public string HttpMethod
        {
            get; set;
        }

        /// <summary>
        /// Applied for FTP uploads only.
        /// </summary>
        public bool IsPassiveFtp
        {
            get; set;
        }

        /// <summary>
        /// Applied for STTP/HTTPS uploads only. indicates whether or not to check ssl certificate chains
        /// </summary>
        public bool SkipSSLValidation { get; set; }

        public bool CanChooseUploadDirectory
        {
            get; set;
        }

        /// <summary>
        /// contains macros to use to generate the filename of the uploaded package
        /// </summary>
        public string PackageFilenameTemplate
        {
            get; set;
        }

        /// <summary>
        /// Template for how recipients should download the package
        /// </summary>
        public string DownloadUrlTemplate
        {
            get; set;
        }

        /// <summary>
        /// Template used to create a name for uploading the package
        /// </summary>
        public string TempFilenameTemplate
        {
            get; set;
        }

        /// <summary>
        /// Flag indicating that the files are copied onto the same server that the 
        /// switch is on. This might be interpreted by the code as; a) move the files 
        /// rather than upload them; and b) cope if we don't have permission to write 
        /// to the server because we know we are uploading them to ourselves. 
        /// </summary>
        public bool IsLocalServer
        {
            get; set;
        }

        public UploadLocation()
        {
            this.Id = Guid.NewGuid();
        }

        /// <summary>
        /// Server must be non-null or this throws; a Server whose Uri is null gives Unknown.
        /// </summary>
        public UploadProtocol Protocol
        {
            get
            {
                return GetProtocol(this.Server.Uri);
            }
        }

        /// <summary>
        /// Only the seven listed schemes are recognized; any other scheme, or a null uri, yields
        /// Unknown. GetScheme reverses the mapping and returns null for Unknown.
        /// </summary>
        public static UploadProtocol GetProtocol(Uri uri)
        {
            if (uri != null)
            {
                switch (uri.Scheme.ToLowerInvariant())
                {
                    case "http":
                        return UploadProtocol.Http;
                    case "https":
                        return UploadProtocol.Https;
                    case "ftp":
                        return UploadProtocol.Ftp;
                    case "ftpes":
                        return UploadProtocol.Ftpes;
                    case "ftps":
                        return UploadProtocol.Ftps;
                    case "sftp":
                        return UploadProtocol.Sftp;
                    case "multipart":
                        return UploadProtocol.Multipart;
                }
            }
            return UploadProtocol.Unknown;
        }

        public static string GetScheme(UploadProtocol protocol)
        {
            switch (protocol)
            {
                case UploadProtocol.Http:
                    return "http";
                case UploadProtocol.Https:
                    return "https";
                case UploadProtocol.Ftp:
                    return "ftp";
                case UploadProtocol.Ftpes:
                    return "ftpes";
                case UploadProtocol.Ftps:
                    return "ftps";
                case UploadProtocol.Sftp:
                    return "sftp";
                case UploadProtocol.Multipart:
                    return "multipart";
                default:
                    return null;
            }
        }

        /// <summary>
        /// Returns a new location with deep-copied Server and Proxy and leaves this one untouched.
        /// Credentials are requested only for an endpoint that has none and whose
        /// AuthenticationType is not None: the proxy with the Proxy usage, the server with the
        /// caller's usage. defaultCredentials may be null only when no request is made. Properties
        /// are copied one by one, so a new property has to be added here to be carried over.
        /// </summary>
        public UploadLocation CompleteCredentials(ISdxNetworkCredentials defaultCredentials, SdxCredentialsUsages usage)
        {
            UploadLocation result = new UploadLocation
            {
                Id = this.Id,
                IsPassiveFtp = this.IsPassiveFtp,
                Proxy = this.Proxy == null ? null : this.Proxy.DeepCopy(),
                Server = this.Server == null ? null : this.Server.DeepCopy(),
                PackageFilenameTemplate = this.PackageFilenameTemplate,
                TempFilenameTemplate = this.TempFilenameTemplate,
                DownloadUrlTemplate = this.DownloadUrlTemplate,
                CanChooseUploadDirectory = this.CanChooseUploadDirectory,
                IsLocalServer = this.IsLocalServer,
                HttpMethod = this.HttpMethod,
                SkipSSLValidation = this.SkipSSLValidation
            };

            if (result.Proxy != null && result.Proxy.Credentials == null && result.Proxy.AuthenticationType != SdxAuthenticationType.None)
            {
                result.Proxy.Credentials = defaultCredentials.GetSdxCredential(result.Proxy.Uri, result.Proxy.AuthenticationType, SdxCredentialsUsages.Proxy);
            }

            if (result.Server != null && result.Server.Credentials == null && result.Server.AuthenticationType != SdxAuthenticationType.None)
            {
                result.Server.Credentials = defaultCredentials.GetSdxCredential(result.Server.Uri, result.Server.AuthenticationType, usage);
            }

            return result;
        }

        /// <summary>
        /// MemberwiseClone copies every field, including Id. Server and Proxy are then replaced by
        /// their own copies, so URI or credential changes on the copy do not reach this instance.
        /// </summary>
        public UploadLocation DeepCopy()
        {
            UploadLocation result = (UploadLocation)MemberwiseClone();
            if (result.Server != null)
            {
                result.Server = result.Server.DeepCopy();
            }
            if (result.Proxy != null)
            {
                result.Proxy = result.Proxy.DeepCopy();
            }
            return result;
        }
    }

    [Serializable]
    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public class ServerUploadLocal_DEMConfiguration : DEMConfiguration
    {
        public bool EncryptCompleteMessage
        {
            get; set;
        }
    }

    [Serializable]
    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public sealed class ServerUpload_DEMConfiguration : DEMConfiguration
    {
        public bool ConfirmUploadLocation
        {
            get; set;
        }
        public UploadLocation UploadLocation
        {
            get; set;
        }
        public long? UploadPartSize
        {
            get; set;
        }

        public bool EncryptCompleteMessage
        {
            get; set;
        }

        /// <summary>
        /// MemberwiseClone copies the base class fields as well, but only UploadLocation is
        /// deep-copied, so reference-typed members inherited from DEMConfiguration stay shared with
        /// this instance.
        /// </summary>
        public ServerUpload_DEMConfiguration DeepCopy()
        {
            ServerUpload_DEMConfiguration result = (ServerUpload_DEMConfiguration)MemberwiseClone();
            if (result.UploadLocation != null)
            {
                result.UploadLocation = result.UploadLocation.DeepCopy();
            }
            return result;
        }
    }
}
