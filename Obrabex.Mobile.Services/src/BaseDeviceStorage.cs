/*
 * Maps each storage key to a file named after the key, inside a folder the derived class picks for
 * that key, and opens, inspects and deletes such files. ClearStorage asks for the folder of a null
 * key and treats it as the root, emptying it entry by entry. DeleteAllCookies does nothing and
 * GetAppStoreReceipt returns null unless a device overrides them.
 */
using System;
using System.IO;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;

namespace Obrabex.Mobile.Services
{
    /// <summary>
    /// Keeps each stored file at <see cref="GetStorageLocation"/>/name on the file system. A device
    /// says where each storage type lives.
    /// </summary>
    public abstract class BaseDeviceStorage : IDeviceStorage
    {
        protected BaseDeviceStorage(ILogger logger)
        {
            Logger = logger;
        }

        protected ILogger Logger { get; }

        public abstract string GetStorageLocation(StorageKey key);

        public virtual void DeleteAllCookies()
        {
        }

        /// <summary>
        /// No receipt is kept on the device here.
        /// </summary>
        public virtual string GetAppStoreReceipt()
        {
            return null;
        }

        public Stream Open(StorageKey key, StorageOpenFlags flags)
        {
            var path = getPath(key);

            // Only the exact Create flag creates. It makes any missing folders and truncates an
            // existing file, and the stream it returns can be read and written. Every other flag
            // value opens an existing file read-only.
            if (flags == StorageOpenFlags.Create)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                return new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
            }

            // A missing file is reported as StorageFileNotFoundException, carrying the key,
            // instead of the FileNotFoundException that FileStream would throw.
            if (!File.Exists(path))
                throw new StorageFileNotFoundException(key, $"No stored file for [{key}]");

            return new FileStream(path, FileMode.Open, FileAccess.Read);
        }

        public StorageInfo GetInfo(StorageKey key)
        {
            // A missing file does not throw here. It gives Exists false, Length 0 and LastModified
            // null, while AbsolutePath still holds the full path. LastWriteTime is local time.
            var file = new FileInfo(getPath(key));

            return new StorageInfo
            {
                Exists = file.Exists,
                Length = file.Exists ? file.Length : 0,
                LastModified = file.Exists ? file.LastWriteTime : (DateTime?)null,
                AbsolutePath = file.FullName
            };
        }

        public void Delete(StorageKey key)
        {
            try
            {
                // File.Delete does not fail for a file that is already gone. Other failures are
                // rethrown as StorageException, with the original exception kept as the inner one.
                File.Delete(getPath(key));
            }
            catch (Exception ex)
            {
                throw new StorageException($"Failed to delete [{key}]", ex);
            }
        }

        /// <summary>
        /// Deletes everything below the app's root folder; what cannot be deleted is logged and left.
        /// </summary>
        public void ClearStorage()
        {
            var root = new DirectoryInfo(GetStorageLocation(null));
            if (!root.Exists)
                return;

            foreach (var entry in root.GetFileSystemInfos())
            {
                try
                {
                    // Folders are deleted with their contents. Each entry has its own try, so one
                    // entry that fails does not stop the others.
                    if (entry is DirectoryInfo directory)
                        directory.Delete(true);
                    else
                        entry.Delete();
                }
                catch (Exception ex)
                {
                    Logger.FailedClearingAppStorage(ex);
                }
            }
        }

        private string getPath(StorageKey key)
        {
            return Path.Combine(GetStorageLocation(key), key.Name);
        }
    }
}
