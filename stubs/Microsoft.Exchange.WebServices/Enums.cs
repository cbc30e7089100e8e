// Stand-in for the EWS managed API (Microsoft.Exchange.WebServices.Data): the enumerations the app uses.
namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion
    {
        Exchange2015
    }

    /// <summary>
    /// Lacks folders the EWS enumeration has, such as Calendar and Contacts.
    /// </summary>
    public enum WellKnownFolderName
    {
        MsgFolderRoot,
        Inbox,
        Drafts,
        SentItems,
        DeletedItems,
        Outbox,
        JunkEmail,
        RecipientCache,
        QuickContacts,
        ConversationHistory,
        ServerFailures
    }

    public enum BasePropertySet
    {
        IdOnly,
        FirstClassProperties
    }

    public enum MapiPropertyType
    {
        Binary,
        Boolean,
        String
    }

    public enum DefaultExtendedPropertySet
    {
        InternetHeaders
    }

    public enum BodyType
    {
        HTML,
        Text
    }

    public enum ChangeType
    {
        Create,
        Update,
        Delete,
        ReadFlagChange
    }

    public enum SyncFolderItemsScope
    {
        NormalItems
    }

    /// <summary>
    /// EWS also has Status and FreeBusyChanged, which this stub lacks.
    /// </summary>
    public enum EventType
    {
        NewMail,
        Deleted,
        Modified,
        Moved,
        Copied,
        Created
    }

    public enum DeleteMode
    {
        HardDelete,
        SoftDelete,
        MoveToDeletedItems
    }

    public enum ConflictResolutionMode
    {
        AutoResolve
    }

    public enum LogicalOperator
    {
        And,
        Or
    }

    public enum ServiceError
    {
        ErrorItemNotFound,
        ErrorFolderNotFound,
        ErrorNonExistentMailbox,
        ErrorServerBusy,
        ErrorSyncFolderNotFound
    }
}
