namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// Storage type
  /// </summary>
  public enum StorageType
  {
    /// <summary>the container</summary>
    Container,
    /// <summary>attachment data</summary>
    Attachment,
    /// <summary>inline attachment data</summary>
    InlineAttachment,
    /// <summary>login credentials</summary>
    Cache,
    /// <summary>temporary incoming data</summary>
    Temp,
    /// <summary>External temporary incoming data</summary>
    ExternalTemp,
    /// <summary>user thumbnail image</summary>
    UserThumbnail,
    /// <summary>settings</summary>
    Settings,
    /// <summary>Logs</summary>
    Logs,
    /// <summary>app data</summary>
    Data,
    /// <summary>files picked for upload</summary>
    Upload,
    /// <summary>temporary preview files</summary>
    TempPreview,
    Infos = Container,
    Attachments = Attachment,
    Caches = Cache,
    Temporary = Temp,
    Thumbnails = UserThumbnail
  }
}

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>How to open stream</summary>
  public enum StorageOpenFlags
  {
    /// <summary>normal file open</summary>
    Open,
    /// <summary>create if doesn't exist</summary>
    Create,
    None = Open,
    Read = Open,
    Write = Create
  }
}
