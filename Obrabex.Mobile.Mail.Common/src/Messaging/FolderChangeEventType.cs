namespace Obrabex.Mobile.Mail.Common.Messaging
{
    /// <summary>
    /// How a message of a folder changed; the names that different parts use share a value.
    /// </summary>
    public enum FolderChangeEventType
    {
        Created = 0,
        Added = Created,
        Add = Created,
        Modified = 1,
        Updated = Modified,
        Update = Modified,
        Deleted = 2,
        Delete = Deleted,
        Removed = Deleted,
        PermanentlyDeleted = Deleted
    }
}
