namespace Obrabex.Mobile.Mail.Common.Models
{
    /// <summary>
    /// What the message list page is doing; names that different parts use for one state share a value.
    /// </summary>
    public enum MessagePageState
    {
        Default = 0,
        Idle = Default,
        FolderMode = Default,
        Loading,
        LoadingMore,
        Refreshing,
        Search,
        SearchMode = Search,
        Searching,
        Composing,
        MarkingItems,
        MovingItems,
        RemovingItems,
        OpeningMoreOptions,
        Intune,
        IntuneSignIn = Intune,
        Error,
        FetchDataFailed = Error,
        ReaderMode
    }
}
