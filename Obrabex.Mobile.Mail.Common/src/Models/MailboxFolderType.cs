namespace Obrabex.Mobile.Mail.Common.Models
{
    /// <summary>
    /// Kinds of mailbox folder; the value gives the display order. Names that different parts
    /// use for the same folder share a value.
    /// </summary>
    public enum MailboxFolderType
    {
        Inbox = 0,
        Drafts = 1,
        SentItems = 2,
        SentMail = SentItems,
        Sent = 3,
        Outbox = Sent,
        SentPackages = 4,
        SentProtectedMessages = SentPackages,
        OutboxSynchronizing = 5,
        Deleted = 6,
        Trash = Deleted,
        Junk = 7,
        Archive = 8,
        Recoverable = 9,
        Recent = 10,
        ReaderMode = Recent,
        Normal = 11,
        Custom = Normal
    }
}
