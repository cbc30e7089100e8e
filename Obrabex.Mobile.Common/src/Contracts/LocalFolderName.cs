namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>Local folder name</summary>
  public enum LocalFolderName
  {
    /// <summary>root folder</summary>
    Root,
    /// <summary>cached files</summary>
    Cache,
    /// <summary>temporary files</summary>
    Temp
  }
}
