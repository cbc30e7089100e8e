/*
 * Backs device storage with real files under a new GUID-named folder for each instance, so a test
 * can read back what the code under test wrote, and two instances never see each other's files.
 */
using System;
using System.IO;
using Obrabex.Mobile.Common.Contracts;

namespace Obrabex.Mobile.ESI.Tests
{
    /// <summary>Device storage in a folder of its own: one file a key, under a folder a storage type.</summary>
    internal class TestStorage : IDeviceStorage
    {
        readonly string _root = Path.Combine(AppContext.BaseDirectory, "storage", Guid.NewGuid().ToString("N"));

        string path(StorageKey key) => Path.Combine(_root, key.Type.ToString(), key.Name);

        public Stream Open(StorageKey key, StorageOpenFlags flags)
        {
            // Only an exact Create flag writes: it makes the storage-type folder first and then
            // creates or truncates the file. Every other flag value opens read-only, and
            // FileMode.Open throws if the file does not exist.
            if (flags == StorageOpenFlags.Create)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path(key)));
                return new FileStream(path(key), FileMode.Create, FileAccess.ReadWrite);
            }
            return new FileStream(path(key), FileMode.Open, FileAccess.Read);
        }

        public StorageInfo GetInfo(StorageKey key)
        {
            var file = new FileInfo(path(key));
            return new StorageInfo { Exists = file.Exists, Length = file.Exists ? file.Length : 0, AbsolutePath = file.FullName };
        }

        public void Delete(StorageKey key) => File.Delete(path(key));

        /// <summary>
        /// A null key returns the instance's root folder; any other key returns the folder holding
        /// that key's file.
        /// </summary>
        public string GetStorageLocation(StorageKey key) => key == null ? _root : Path.GetDirectoryName(path(key));

        public void ClearStorage() => Directory.Delete(_root, true);

        public void DeleteAllCookies()
        {
        }

        public string GetAppStoreReceipt() => null;
    }
}
