using System;
using System.Linq;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CommonData.Engines;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Flags, Serializable, XmlType(Namespace = Namespaces.ClientPolV1)]
    public enum DEMHashAlgorithms
    {
        None,
        Sha1 = 0x0001,
        Sha256 = 0x0002,
        Sha512 = 0x0004,
        Md5 = 0x0008,
        SHA1 = Sha1,
        SHA256 = Sha256,
        SHA512 = Sha512,
        MD5 = Md5
    }

    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public enum DEMProduct
    {
        /// <summary>
        /// This is the normal setting and indicates that the DEM is for a normal secure upload, email
        /// or minimal email operation.
        /// </summary>
        Client,

        /// <summary>
        /// SWCmd is a client application and so by default a client DEM will apply. However, it is
        /// often useful to specify the DEM apply only within SWCmd. For example, there is a common
        /// secure upload DEM, and then a separate, more restrictive (e.g. watermark added or overlay)
        /// one for SWCmd. This allows SWCmd to use the secure upload one but override it for SWCmd.
        /// </summary>
        SWCmd,
        /// <summary>
        /// WebAccess - returned from Digital Switch when (and it only expected in certain circumstances) 
        /// the computer making the request is a WebAccess computer.
        /// Intended uses of this DEMProduct would be to specify a restrictive DEM when producing a
        /// package using the WebAccess tool.
        /// </summary>
        /// See also ClientType web access.
        WebAccess,
        Gateway,
        RbpGateway,
        SDX = Client
    }

    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public enum DEMType
    {
        /// <summary>
        /// Unknown - either a missing or unknown DEM type (DEMType is that part of the XSD <choice>
        /// statement that determines the type of object that follows - e.g. <DEMPlainTextCD>)
        /// </summary>
        Unknown,

        /// <summary>
        /// This value is used to indicate that the item will warm up the client detection engine with
        /// the specified patterns. No action should be taken by this item.
        /// </summary>
        PlainTextCD,
        /// <summary>
        /// This value is used to indicate that the item specifies the location and filter applied to
        /// files to be shared in an encrypted session
        /// </summary>
        EncryptedCD,
        /// <summary>
        /// This value is used to indicate that the item is a DEMFileContainerCD
        /// </summary>
        FileContainer,
        /// <summary>
        /// This value is used to indicate that the item is a ServerUploadLocal_DEMConfiguration
        /// </summary>
        ServerUploadLocal,
        /// <summary>
        /// This value is used to indicate that the item is a DEMEmailAttachmentPolicy
        /// </summary>
        EmailAttachment,
        /// <summary>
        /// This value is used to indicate that the item is a DEMEmailPlainTextPolicy
        /// </summary>
        EmailPlainText,
        /// <summary>
        /// This value indicates that the item is a ServerUpload_DEMConfiguration
        /// </summary>
        ServerUpload,
        /// <summary>
        /// This value indicates that the item is a DEMEmailBodyPolicy
        /// </summary>
        EmailBody,
        Workspace,
        Transfer,
        None = Unknown,
        Plaintext = EmailPlainText
    }

    /// <summary>
    /// Available actions for an Enhanced DEM.
    /// </summary>
    /// <remarks>
    /// This bitwise field describes a set of actions that a single DEM can take. It allows a single
    /// DEM item (or multiple copies of the same DEM) to collectively perform various manipulations on
    /// target shows controls to the user.
    ///
    /// The general thinking is that actions separated by a | symbol are 'mutually exclusive'. So choose
    /// either Enable or Disable to control whether the action is possible or not.
    ///
    /// Some Actions also have parameters that are specified in additional XML data - e.g. SetDescription
    /// is only sensibly used with additional data - the new text to apply.
    /// </remarks>
    [Flags, XmlType(Namespace = Namespaces.ClientPolV1)]
    public enum DEMRuleAction
    {
        Ignore = 0x00,

        Disable = 0x01,
        Enable = 0x02,

        Hide = 0x04,

        Select = 0x08,

        Recommend = 0x10,
        ClearRecommend = 0x20,

        SetDescription = 0x40,
        SetTooltip = 0x80,

        /// <summary>
        /// If this action is specified in a match, then no further action items are executed.
        /// e.g. used in 'special' items that would override the action of a normal item with the
        /// same filter.
        /// </summary>
        Stop = 0x100,

        /// <summary>
        /// don't run the wizard when opening the client
        /// </summary>
        SkipWizard = 0x200,
        SetLabel = 0x400,
        SetMessage = 0x800,
        SetTag = 0x1000,
        DeleteTag = 0x2000,
        RequestTag = 0x4000,
        AddRecipients = 0x8000,
        RequestLabel = 0x10000,
    };

    [Flags]
    public enum EnvironmentFlags
    {
        None = 0,

        CDRW = 0x00000001,
        DVDRW = 0x00000002,
        BluRayRW = 0x00000004,
        UnknownBurner = 0x00000008,
        AllOptical = CDRW | DVDRW | BluRayRW | UnknownBurner,
        /// <summary>
        /// we are running in an email client (e.g. Outlook, Notes, Thunderbird)
        /// </summary>
        EmailClient = 0x00000100,
        LargeAttachments = 0x00000200,
        /// <summary>
        /// ask the Enhanced DEM engine if expansion timed out
        /// </summary>
        ExpansionTimeOut = 0x00000400,
        /// <summary>
        /// ask the Enhanced DEM engine if expansion failed
        /// </summary>
        ExpansionFail = 0x00000800,

        /// <summary>
        /// ask the Enhanced DEM engine if an RBP time-out occurred
        /// </summary>
        RbpTimeOut = 0x00001000,

        /// <summary>
        /// ask the Enhanced DEM engine if an RBP failure occurred
        /// </summary>
        /// <remarks>
        /// RbpFail was added as a replacement to RbpTimeOut as it covers both the timeout and failure condition.
        /// It was not, however, combined with timeout as there are customers using this option in email policies
        /// who would rather the email discovery not fail.
        /// </remarks>
        RbpFail = 0x00002000,
        Mobile = EmailClient
    }

    [Flags]
    public enum GetDecryptedHeaderOptions
    {
        None = 0,
        Html = 0x01,
        AttachmentOnly = 0x02,
        IntegrityVerified = 0x04
    }

    [XmlType(Namespace = Namespaces.ClientPolV1)]
    public enum DEMApplication
    {
        Unknown,
        /// <summary>
        /// When the email client is attached to NDES, and the email policy is to be applied to messages
        /// a) when the message is written; or
        /// b) this is whether applicable, and attempt should be made to encrypt them
        /// </summary>
        EmailClient,

        /// <summary>
        /// Sdx Engine, DemOpenDocument, etc utilize this
        /// </summary>
        Packager,
        Mobile = EmailClient
    }
}
