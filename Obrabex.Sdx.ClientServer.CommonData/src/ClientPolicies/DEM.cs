/*
 * Defines XML policy data for data exchange mechanisms and the logic that turns one mechanism into
 * algorithm choices. DataExchangeMechanism gets its Type from the element chosen for Configuration
 * and holds optional compression rules, a text id and offline options. It derives per-file
 * compression from DEMCompressionAlgorithmRule entries or from size defaults. GetAlgorithmId and
 * CreateContainer both start from GetContainerEncryptionAlgorithm, which reads Type and the first
 * supported entry in Configuration.Algorithms, and both add WithKeyred for non-plaintext output.
 * DEMText carries message and document templates that ApplyPartial can overlay, and
 * DEMSelectionParameters is a plain bundle of inputs and callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container;
using IContainer = Obrabex.Sdx.Container.IContainer;


namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    #region DEMCompressionAlgorithmRule

    /// <summary>
    /// A rule matches when MinFileSize &lt;= size &lt;= MaxFileSize, with both ends inclusive, and
    /// Pattern is either empty or a case-insensitive, culture-invariant regex hit on the file name.
    /// GetCompressionAlgorithm uses the first matching rule in list order.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class DEMCompressionAlgorithmRule
    {
        [XmlAttribute]
        public CompressionAlgorithmId CompressionAlgorithm;
        [XmlAttribute]
        public string Pattern
        {
            get; set;
        }
        [XmlAttribute]
        public long MinFileSize
        {
            get; set;
        }
        [XmlAttribute]
        public long MaxFileSize
        {
            get; set;
        }

        /// <summary>
        /// MaxFileSize starts at long.MaxValue and MinFileSize at 0, so a rule whose XML omits both
        /// attributes matches every non-negative size.
        /// </summary>
        public DEMCompressionAlgorithmRule()
        {
            MaxFileSize = long.MaxValue;
        }
    }

    #endregion

    #region DEMText

    [Serializable]
    [XmlType(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class DEMText : GeneratedByServerPolicies
    {
        /// <summary>
        /// These are template field names. In this file only TField_SHA1Guid is used, by
        /// ContainsSHA1Guid, in the bracketed form [[SHA1GUID]].
        /// </summary>
        public const string TField_Description = "DESCRIPTION";
        public const string TField_DownloadUrl = "DOWNLOADURL";
        public const string TField_SHA1Guid = "SHA1GUID";
        public const string TField_MediaId = "MEDIAID";
        public const string TField_MediaId2 = "GUID";
        public const string TField_MediaLabel = "LABEL";
        public const string TField_MediaLabel2 = "MEDIALABEL";
        public const string TField_FromDisplayName = "FROM.DISPLAYNAME";
        public const string TField_FromFirstName = "FROM.FIRSTNAME";
        public const string TField_FromLastName = "FROM.LASTNAME";
        public const string TField_FromSwitchId = "FROM.SWITCHID";
        public const string TField_FromSwitchId2 = "SWITCHID";
        public const string TField_FromEmailAddress = "FROM.EMAIL";
        public const string TField_EmailAddress = "EMAIL";
        public const string TField_SecurityLabelID = "CLASSIFICATIONID";
        public const string TField_SecurityLabelName = "CLASSIFICATION";
        public const string TField_EncryptedDate = "ENCRYPTED";
        public const string TField_EncryptedDateShort = "ENCRYPTEDSHORT";
        public const string TField_EncryptedDateRfc = "ENCRYPTEDRFC";
        public const string TField_EncryptedUtcDate = "ENCRYPTEDUTC";
        public const string TField_EncryptedUtcDateShort = "ENCRYPTEDUTCSHORT";
        public const string TField_EncryptedUtcDateRfc = "ENCRYPTEDUTCRFC";
        public const string TField_Sensitivity = "SENSITIVITY";
        public const string TField_Product = "PRODUCT";

        /// <summary>
        /// DefaultValue(false) makes XmlSerializer omit the partial attribute when it is false, and
        /// a missing attribute leaves the field false.
        /// </summary>
        [XmlAttribute("partial"), DefaultValue(false)]
        public bool Partial;
        public string TextId
        {
            get; set;
        }
        public string SubjectTemplate
        {
            get; set;
        }
        public string Text
        {
            get; set;
        }
        public string TextHtml
        {
            get; set;
        }
        public string AddBcc
        {
            get; set;
        }

        #region Header/Footer accessors

        public string Header
        {
            get; set;
        }
        public string HeaderHtml
        {
            get; set;
        }
        public string Footer
        {
            get; set;
        }
        public string FooterHtml
        {
            get; set;
        }
        public string NoHeaderFooterPattern
        {
            get; set;
        }

        #endregion

        #region Document classifier accessors

        public string DcHeaderTemplate
        {
            get; set;
        }
        public string DcFooterTemplate
        {
            get; set;
        }
        public string DcWatermarkTemplate
        {
            get; set;
        }
        public string DcStyle
        {
            get; set;
        }
        public string DcHeaderStyle
        {
            get; set;
        }
        public string DcFooterStyle
        {
            get; set;
        }
        public string DcWatermarkStyle
        {
            get; set;
        }
        public string DcMode
        {
            get; set;
        }
        #endregion

        public DEMText()
        {
        }

        /// <summary>
        /// Searches TextHtml, Text and SubjectTemplate for [[SHA1GUID]], ignoring case, and skips
        /// any that are null. Headers, footers and Dc templates are not searched. For example, a
        /// Text of "Id: [[sha1guid]]" gives true.
        /// </summary>
        public bool ContainsSHA1Guid
        {
            get
            {
                const string shaPattern = "[[" + DEMText.TField_SHA1Guid + "]]";
                if (TextHtml != null && TextHtml.IndexOf(shaPattern, StringComparison.OrdinalIgnoreCase) != -1)
                    return true;
                if (Text != null && Text.IndexOf(shaPattern, StringComparison.OrdinalIgnoreCase) != -1)
                    return true;
                if (SubjectTemplate != null && SubjectTemplate.IndexOf(shaPattern, StringComparison.OrdinalIgnoreCase) != -1)
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Null or empty gives false. Otherwise the regex looks anywhere in AddBcc for an @
        /// followed by the domain in the pattern, or any subdomain of it, ending at a non-word
        /// character or the end of the string. A single such address in a list makes the result
        /// false.
        /// </summary>
        public bool IsAddBccInCustomerDomain
        {
            get
            {
                if (string.IsNullOrEmpty(AddBcc))
                {
                    return false;
                }
                return !Regex.IsMatch(AddBcc, @"@([\w\._]+)?vendor\.example($|[^\w\._])");
            }
        }

        /// <summary>
        /// Folds a 20-byte hash into 16 bytes by XOR: bytes 0 to 15 fill the Guid, and bytes 16 to
        /// 19 are XORed onto bytes 0 to 3 (i % 16). new Guid(byte[]) reads its first eight bytes as
        /// little-endian fields, so the 32-digit "n" text does not follow byte order. Null throws
        /// ArgumentNullException and any other length throws ArgumentOutOfRangeException.
        /// </summary>
        public static string ToSHA1Guid(byte[] sha1Hash)
        {
            if (sha1Hash == null)
                throw new ArgumentNullException("sha1Hash");
            if (sha1Hash.Length != 20)
                throw new ArgumentOutOfRangeException("sha1Hash", "Must be a valid SHA1 hash");
            byte[] guid = new byte[16];
            for (int i = 0; i < sha1Hash.Length; ++i)
            {
                guid[i % guid.Length] ^= sha1Hash[i];
            }
            return new Guid(guid).ToString("n");
        }

        /// <summary>
        /// Empty strings count as absent, and NoHeaderFooterPattern alone does not make this true.
        /// </summary>
        public bool HasHeaderOrFooter
        {
            get
            {
                return !string.IsNullOrEmpty(Header) || !string.IsNullOrEmpty(Footer) || !string.IsNullOrEmpty(HeaderHtml) || !string.IsNullOrEmpty(FooterHtml);
            }
        }

        /// <summary>
        /// DcHeaderStyle, DcFooterStyle and DcWatermarkStyle alone do not make this true.
        /// </summary>
        public bool HasDocumentClassifier
        {
            get
            {
                return !string.IsNullOrEmpty(DcHeaderTemplate) || !string.IsNullOrEmpty(DcFooterTemplate) || !string.IsNullOrEmpty(DcWatermarkTemplate) ||
                    !string.IsNullOrEmpty(DcMode) || !string.IsNullOrEmpty(DcStyle);
            }
        }

        /// <summary>
        /// Each template member that is non-null in p replaces the current value. An empty string
        /// in p therefore overwrites, while null keeps the existing text. TextId, Partial and
        /// base-class members are not copied, and a null p changes nothing.
        /// </summary>
        internal void ApplyPartial(DEMText p)
        {
            if (p == null)
                return;
            if (p.SubjectTemplate != null)
                SubjectTemplate = p.SubjectTemplate;
            if (p.Text != null)
                Text = p.Text;
            if (p.TextHtml != null)
                TextHtml = p.TextHtml;
            if (p.AddBcc != null)
                AddBcc = p.AddBcc;

            if (p.Header != null)
                Header = p.Header;
            if (p.HeaderHtml != null)
                HeaderHtml = p.HeaderHtml;
            if (p.Footer != null)
                Footer = p.Footer;
            if (p.FooterHtml != null)
                FooterHtml = p.FooterHtml;
            if (p.NoHeaderFooterPattern != null)
                NoHeaderFooterPattern = p.NoHeaderFooterPattern;

            if (p.DcHeaderTemplate != null)
                DcHeaderTemplate = p.DcHeaderTemplate;
            if (p.DcFooterTemplate != null)
                DcFooterTemplate = p.DcFooterTemplate;
            if (p.DcWatermarkTemplate != null)
                DcWatermarkTemplate = p.DcWatermarkTemplate;
            if (p.DcStyle != null)
                DcStyle = p.DcStyle;
            if (p.DcHeaderStyle != null)
                DcHeaderStyle = p.DcHeaderStyle;
            if (p.DcFooterStyle != null)
                DcFooterStyle = p.DcFooterStyle;
            if (p.DcWatermarkStyle != null)
                DcWatermarkStyle = p.DcWatermarkStyle;
            if (p.DcMode != null)
                DcMode = p.DcMode;
        }

        /// <summary>
        /// MemberwiseClone copies each field. The instance members declared here are strings and a
        /// bool, so changing them on the copy leaves this instance as it was. The result is typed
        /// object and needs a cast.
        /// </summary>
        public object DeepCopy()
        {
            return this.MemberwiseClone();
        }

        public override string ToString()
        {
            return string.Format("DEMText(Id={0}, Partial: {1})", TextId, Partial);
        }
    }

    #endregion

    #region DEMOffline

    [Serializable]
    [XmlType(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class DEMPasswordGeneration
    {
        public string Description;
        public int StrengthBits;
        public string[] Restrictions;
        public string[] PolicyNoteIds;
        public int Sensitivity;
        public string ClassificationDisplayName;
    }

    [Serializable]
    [XmlType(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class DEMPolicyNote
    {
        public string PolicyNoteId;
        public string Title;
        public string BodyHtml;
        public string AcceptText;
        public string DenyText;
    }

    [Serializable]
    [XmlType(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class DEMOffline
    {
        public DEMPasswordGeneration[] GeneratePasswords;
        public DEMPolicyNote[] PolicyNotes;
        public string Note;
        public bool ShowCreatorIdentity;
    }

    #endregion

    #region DataExchangeMechanism and its dependent types

    /// <summary>
    /// Type is not written as an element of its own; it follows from the element name chosen for
    /// Configuration.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public class DataExchangeMechanism : GeneratedByServerPolicies
    {
        [XmlAttribute]
        public string Id
        {
            get; set;
        }

        [XmlElement("Name")]
        public string Name
        {
            get; set;
        }

        [XmlElement("Description")]
        public string Description
        {
            get; set;
        }

        [XmlElement("Tooltip")]
        public string Tooltip
        {
            get; set;
        }

        /// <summary>
        /// XmlSerializer sets Type on reading from the element name that carried Configuration, and
        /// on writing uses it to pick that name, so Type and the Configuration subtype must agree.
        /// </summary>
        [XmlIgnore]
        public DEMType Type
        {
            get; set;
        }

        [XmlElement("Icon")]
        public byte[] IconImage
        {
            get; set;
        }

        [XmlElement("MaxDataLength")]
        public long MaxDataLength
        {
            get; set;
        }

        [XmlElement("MaxContainerLength")]
        public long MaxContainerLength
        {
            get; set;
        }

        [XmlElement("TextId")]
        public string TextId
        {
            get; set;
        }

        public DEMHashAlgorithms HashAlgorithms
        {
            get; set;
        }

        [XmlIgnore]
        public object Tag
        {
            get; set;
        }

        /// <summary>
        /// For example, a PlainTextCD element is read as PlainTextCD_DEMConfiguration and sets Type
        /// to DEMType.PlainTextCD, which makes IsPlaintext true.
        /// </summary>
        [XmlChoiceIdentifier("Type")]
        [XmlElement("PlainTextCD", Type = typeof(PlainTextCD_DEMConfiguration))]
        [XmlElement("EncryptedCD", Type = typeof(EncryptedCD_DEMConfiguration))]
        [XmlElement("EmailAttachment", Type = typeof(Email_DEMConfiguration))]
        [XmlElement("EmailBody", Type = typeof(EmailBody_DEMConfiguration))]
        [XmlElement("ServerUploadLocal", Type = typeof(ServerUploadLocal_DEMConfiguration))]
        [XmlElement("ServerUpload", Type = typeof(ServerUpload_DEMConfiguration))]
        [XmlElement("FileContainer", Type = typeof(File_DEMConfiguration))]
        [XmlElement("EmailPlainText", Type = typeof(EmailPlainText_DEMConfiguration))]
        public DEMConfiguration Configuration
        {
            get; set;
        }

        /// <summary>
        /// Order matters because GetCompressionAlgorithm stops at the first match. A null or empty
        /// list falls back to size-based defaults.
        /// </summary>
        [XmlArray("Rule", IsNullable = true)]
        public List<DEMCompressionAlgorithmRule> CompressionRules
        {
            get; set;
        }

        [XmlElement("Offline")]
        public DEMOffline Offline
        {
            get; set;
        }

        /// <summary>
        /// Both limits start at Int64.MaxValue, so XML that omits MaxDataLength or
        /// MaxContainerLength keeps the largest value instead of 0.
        /// </summary>
        public DataExchangeMechanism()
        {
            MaxContainerLength = MaxDataLength = Int64.MaxValue;
        }

        public bool IsPlaintext
        {
            get
            {
                return Type == DEMType.PlainTextCD || Type == DEMType.EmailPlainText;
            }
        }

        /// <summary>
        /// Round-trips this object through DataContractSerializer in a memory stream, rewound to 0
        /// before reading, to get an independent copy. The known types are every type in this
        /// assembly assignable to DEMConfiguration, so Configuration of any such subtype survives.
        /// Because the class is [Serializable], fields are copied, including backing fields of
        /// XmlIgnore members such as Type.
        /// </summary>
        public DataExchangeMechanism DeepCopy()
        {
            var formatter = new DataContractSerializer(typeof(DataExchangeMechanism), GetType().Assembly.GetTypes().Where(t => typeof(DEMConfiguration).IsAssignableFrom(t)));
            using (var memStream = new MemoryStream())
            {
                formatter.WriteObject(memStream, this);
                memStream.Position = 0;
                return (DataExchangeMechanism)formatter.ReadObject(memStream);
            }
        }

        /// <summary>
        /// When rules exist, the first matching rule wins and no match gives None. Without rules,
        /// files over 50 bytes get Flate for EmailAttachment and EmailBody and Brotli otherwise,
        /// and 50 bytes or less get None. Example: rules [{Pattern "\.txt$", Max 1000, Brotli}, {no
        /// pattern, Flate}] with "a.txt" of 2000 bytes skip the first rule on size and give Flate.
        /// </summary>
        public CompressionAlgorithmId GetCompressionAlgorithm(string fileName, long fileSize)
        {
            var algorithm = CompressionAlgorithmId.None;
            if (CompressionRules != null && CompressionRules.Count > 0)
            {
                foreach (var rule in CompressionRules)
                {
                    if (rule.MinFileSize <= fileSize && fileSize <= rule.MaxFileSize)
                    {
                        // Regex.IsMatch searches anywhere in the name, so "doc" matches
                        // "mydoc.pdf". A null fileName throws ArgumentNullException here, but
                        // rules with empty patterns never read it.
                        if (string.IsNullOrEmpty(rule.Pattern) || Regex.IsMatch(fileName, rule.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                        {
                            algorithm = rule.CompressionAlgorithm;
                            break;
                        }
                    }
                }
            }
            else
            {
                if (fileSize > 50)
                {
                    algorithm = (Type == DEMType.EmailAttachment || Type == DEMType.EmailBody) ? CompressionAlgorithmId.Flate : CompressionAlgorithmId.Brotli;
                }
            }

            // Brotli doesn't support sizes over 4GB so switch to no compression instead.
            if (fileSize >= 4289724416L && algorithm == CompressionAlgorithmId.Brotli)
            {
                // This also overrides Brotli chosen by a rule. A 5,000,000,000-byte file gets None
                // instead, while a Flate result is kept at any size.
                algorithm = CompressionAlgorithmId.None;
            }

            return algorithm;
        }

        [Obsolete("Use GetEncryptionAlgorithm instead")]
        public SectorEncryptionAlgorithm GetSectorEncryptionAlgorithm()
        {
            return (SectorEncryptionAlgorithm)GetEncryptionAlgorithm();
        }

        /// <summary>
        /// Returns the first Aes256_1key_CBC or Aes128_1key_CBC entry and skips other values. For
        /// example, [other, Aes128_1key_CBC, Aes256_1key_CBC] gives Aes128_1key_CBC. With no
        /// Configuration, no array or no such entry, the result is Aes256_1key_CBC.
        /// </summary>
        public EncryptionAlgorithm GetEncryptionAlgorithm()
        {
            if (Configuration != null && Configuration.Algorithms != null)
            {
                foreach (var alg in Configuration.Algorithms)
                    if (alg == EncryptionAlgorithm.Aes256_1key_CBC || alg == EncryptionAlgorithm.Aes128_1key_CBC)
                        return alg;
            }
            return EncryptionAlgorithm.Aes256_1key_CBC;
        }

        /// <summary>
        /// Plaintext types give PlainText without reading Algorithms. An Aes128_1key_CBC choice
        /// gives Aes128_1key, and everything else, including the Aes256_1key_CBC default, gives
        /// Aes256_2key.
        /// </summary>
        public EncryptionAlgorithmId GetContainerEncryptionAlgorithm()
        {
            if (IsPlaintext)
                return EncryptionAlgorithmId.PlainText;
            if ((GetEncryptionAlgorithm() == EncryptionAlgorithm.Aes128_1key_CBC))
                return EncryptionAlgorithmId.Aes128_1key;
            return EncryptionAlgorithmId.Aes256_2key;
        }

        /// <summary>
        /// Combines Sha256, the per-file compression and the container encryption id, ORing in
        /// WithKeyred for non-plaintext ids. An Aes128 mechanism therefore yields Aes128_1key |
        /// WithKeyred.
        /// </summary>
        public AlgorithmId GetAlgorithmId(string fileName, long fileSize)
        {
            var enc = GetContainerEncryptionAlgorithm();
            if (enc != EncryptionAlgorithmId.PlainText)
                enc |= EncryptionAlgorithmId.WithKeyred;

            return new AlgorithmId(HashAlgorithmId.Sha256, GetCompressionAlgorithm(fileName, fileSize), enc);
        }

        /// <summary>
        /// Uses the same encryption id and WithKeyred step as GetAlgorithmId but fixed compression:
        /// Brotli for contents and Flate for header protection, ignoring CompressionRules and size.
        /// </summary>
        public IContainer CreateContainer()
        {
            var enc = GetContainerEncryptionAlgorithm();
            if (enc != EncryptionAlgorithmId.PlainText)
                enc |= EncryptionAlgorithmId.WithKeyred;
            var container = ContainerFactory.Create();
            container.DefaultContentsAlgorithm = new AlgorithmId(HashAlgorithmId.Sha256, CompressionAlgorithmId.Brotli, enc);
            container.HeaderProtectionAlgorithm = new AlgorithmId(HashAlgorithmId.Sha256, CompressionAlgorithmId.Flate, enc);
            return container;
        }

        public override string ToString()
        {
            return string.Format("DEM(Id={0},Name={1})", Id, Name);
        }
    }

    [Serializable]
    [XmlType(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class DEMConfiguration
    {
        /// <summary>
        /// Starts true, so IncludeRecipientHeaders stays true when the XML omits it.
        /// </summary>
        [XmlIgnore]
        bool _includeHeaders = true;

        public bool IsMediasetUploadEnabled { get; set; }

        public bool IncludeRecipientHeaders
        {
            get
            {
                return _includeHeaders;
            }
            set
            {
                _includeHeaders = value;
            }
        }

        [XmlArrayItem("EncryptionAlgorithm")]
        public EncryptionAlgorithm[] Algorithms { get; set; }
    }

    #endregion

    #region DEMSelectionParameters

    /// <summary>
    /// Bundles message data, size, sender, recipients, label and scoring objects with two
    /// caller-supplied delegates: one gives a node's original location and one tests whether a
    /// mechanism is supported.
    /// </summary>
    [Serializable]
    public class DEMSelectionParameters
    {
        public delegate string GetOriginalLocationCallback(INode node);

        public DEMApplication Application;
        public DEMProduct Product;
        public string Subject;
        public string EmailBody;
        public long Size;
        public string From;
        public string[] Recipients;
        public bool HasRestrictions;
        public string SecurityLabelId;
        public IScoreCalculator ScoreCalculator;
        public IScoreFileList FileList;
        public string[] TagList;
        public GetOriginalLocationCallback GetOriginalLocation;
        public Predicate<DataExchangeMechanism> IsMechanismSupported;
        public string MimeHeaders;
        public string DemIdHint;
        public TemplateExpander TemplateExpander;

        public EnvironmentFlags EnvironmentFlags = EnvironmentFlags.UnknownBurner;
    }

    #endregion
    #region RequestTagOption

    [Serializable]
    [XmlType(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class RequestTagOption
    {
        public string Title;
        public string Subtitle;
        public byte[] Icon;
        public string Answer;

        /// <summary>
        /// XmlSerializer calls this by name and leaves Subtitle out when it is null or empty.
        /// </summary>
        public bool ShouldSerializeSubtitle()
        {
            return !string.IsNullOrEmpty(Subtitle);
        }
    }
    #endregion

}
