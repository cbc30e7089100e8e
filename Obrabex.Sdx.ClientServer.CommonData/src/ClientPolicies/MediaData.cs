/*
 * Enumerations for client policy settings; RbpAuditOptions is a set of combinable flags, and the
 * others are single choices. MobileApplicationMode gives two names to each of its three values.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    public enum ClassifierSaveAction
    {
        /// <summary>
        /// Do nothing
        /// </summary>
        None,
        /// <summary>
        /// Prompt for desired reaction
        /// </summary>
        Prompt,
        /// <summary>
        /// Automatically perform a scan
        /// </summary>
        Scan
    }

    public enum MobileApplicationMode
    {
        MailboxFullInbox,
        Mailbox,
        Reader,
        /// <summary>
        /// Each alias parses to the same number as its target, so All and MailboxFullInbox cannot
        /// be told apart once read.
        /// </summary>
        All = MailboxFullInbox,
        SecureBrowser = Mailbox,
        MobileDataOnly = Reader
    }

    [XmlRoot(Namespace = Namespaces.ClientPolV1)]
    public enum PasswordSavePermission
    {
        Deny,
        AllowPinProtected,
        Allow
    }

    [Flags]
    public enum RbpAuditOptions
    {
        None = 0,
        DlpLog = 0x01,
        Subject = 0x02,
        Captures = 0x04,
        SubjectHash = 0x08,
        DlpLogVerbose = 0x10,
    }
}
