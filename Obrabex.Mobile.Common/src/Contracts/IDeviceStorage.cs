using System.IO;

namespace Obrabex.Mobile.Common.Contracts
{
  /// <summary>
  /// Files kept by the app, each found by a <see cref="StorageKey"/>.
  /// </summary>
  public interface IDeviceStorage
  {
    Stream Open(StorageKey key, StorageOpenFlags flags);
    StorageInfo GetInfo(StorageKey key);
    void Delete(StorageKey key);

    /// <summary>The folder that holds files of the key's type (the app's root folder for a null key).</summary>
    string GetStorageLocation(StorageKey key);

    /// <summary>Deletes every file the app keeps.</summary>
    void ClearStorage();
    void DeleteAllCookies();

    /// <summary>The app store receipt kept on the device, or null.</summary>
    string GetAppStoreReceipt();
  }
}
