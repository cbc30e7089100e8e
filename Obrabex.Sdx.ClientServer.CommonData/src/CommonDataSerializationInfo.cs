/*
 * Flag enumerations for credential usage, authentication type and reply restrictions, plus a
 * request intent string. UploadLocation.CompleteCredentials passes SdxCredentialsUsages and
 * SdxAuthenticationType values to a credential provider.
 */
using System;
using System.Linq;
using System.Xml.Serialization;

using Obrabex.Sdx.Container;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    /// <summary>
    /// Where we should and can get credentials from.
    /// </summary>
    [Flags, XmlType(Namespace = Namespaces.ClientPolV1)]
    public enum SdxCredentialsUsages
    {
        None = 0,
        Upload = 0x01,
        Download = 0x02,
        Proxy = 0x04,

        /// <summary>
        /// Any sits at 0x1000, well above the single-purpose bits, so it can be combined with them
        /// without overlap.
        /// </summary>
        Any = 0x1000,
    }

    [XmlType(Namespace = Namespaces.ClientPolV1), Flags]
    public enum SdxAuthenticationType
    {
        None = 0,
        Anonymous = 0x01,
        Basic = 0x02,
        Digest = 0x04,
        Negotiate = 0x08,
        Ntlm = 0x10,
        IntegratedWindowsAuthentication = 0x20,

        Any = 0x1000,
        PromptIfDenied = 0x2000,
        Prompt = PromptIfDenied,
        DefaultCredentials = IntegratedWindowsAuthentication,
    }

    [Flags]
    public enum RestrictionReplyOptions
    {
        None = 0,
        Forward = 0x01,
        Reply = 0x02,
        ReplyAll = 0x04,
        Subset = 0x08,

        /// <summary>
        /// Default is 0x07, which is Forward, Reply and ReplyAll together, with Subset left off.
        /// </summary>
        Default = Forward | Reply | ReplyAll,
    }

    public static class RequestIntents
    {
        public const string KeyArchival = "archival";
    }
}
