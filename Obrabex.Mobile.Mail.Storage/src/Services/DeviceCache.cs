/*
 * Manages the on-device caches under a base directory that is resolved lazily from the supplied
 * path delegate. These are a keys.db location, a mailboxes directory with one SQLite-backed cache
 * per mailbox, and per-user thumbnail files kept through the storage service. Mailbox caches come
 * from a static factory shared by every instance. DeleteCache therefore resets that factory and
 * clears SQLite connection pools before it removes any directory. Size queries walk the directory
 * tree recursively, and thumbnails are returned only when they are under seven days old and not
 * empty.
 */
namespace Obrabex.Mobile.Mail.Storage.Services
{
	using System;
	using System.IO;
	using System.Linq;
	using System.Threading.Tasks;

	using Common.Contracts;

	using Microsoft.Data.Sqlite;

	using Obrabex.Mobile.Common;
	using Obrabex.Mobile.Common.Contracts;
	using Obrabex.Mobile.Common.Models;

	public abstract class DeviceCache : IDeviceCache
	{
		private enum PathType
		{
			Keys,
			Mailbox
		}

		/// <summary>
		/// Static, so all instances share these mailbox caches, and a Reset from DeleteCache
		/// affects every instance.
		/// </summary>
		private static readonly CacheFactory<IMailboxCache> MailboxFactory = new CacheFactory<IMailboxCache>();
		private readonly IDeviceCrypto _crypto;
		private readonly ILogger _logger;
		private readonly IDeviceStorage _storage;
		/// <summary>
		/// The three path fields are filled together on the first GetPath call, not in the
		/// constructor.
		/// </summary>
		private string _basePath;
		private string _keysDbPath;
		private string _mailboxDbPath;
		/// <summary>
		/// If it returns null or empty, _basePath stays empty, so the delegate is called again on
		/// the next GetPath.
		/// </summary>
		private readonly Func<string> _pathResolver;

		protected DeviceCache(ILogger logger, IDeviceCrypto crypto, IDeviceStorage storage, Func<string> pathResolver)
		{
			_logger = logger;
			_crypto = crypto;
			_storage = storage;
			_pathResolver = pathResolver;
		}

		public IMailboxCache GetMailboxCache(string mailboxId)
		{
			// The converted id, not the raw one, is both the factory key and the name passed to
			// SQLiteMailboxCache.
			var safeMailboxId = mailboxId.ToSafeFileName();
			var cache = MailboxFactory.GetFolderCache(safeMailboxId, () =>
															  new SQLiteMailboxCache(GetPath(PathType.Mailbox), safeMailboxId, _crypto, _logger));
			return cache;
		}

		public long GetKeyCacheSize()
		{
			// Returns 0 unless a directory exists at the keys.db path; otherwise it returns the
			// summed length of every file beneath it.
			if (!Directory.Exists(GetPath(PathType.Keys)))
				return 0;
			var dir = new DirectoryInfo(GetPath(PathType.Keys));
			return getTotalSize(dir);
		}

		public long GetMailboxCacheSize()
		{
			if (!Directory.Exists(GetPath(PathType.Mailbox)))
				return 0;
			var dir = new DirectoryInfo(GetPath(PathType.Mailbox));
			return getTotalSize(dir);
		}

		public void DeleteCache(bool deleteOutbox)
		{
			// Order matters: the factory is reset and pooled connections are closed before any
			// directory is deleted.
			MailboxFactory.Reset();
			SqliteConnection.ClearAllPools();
			if (Directory.Exists(GetPath(PathType.Keys)))
			{
				Directory.Delete(GetPath(PathType.Keys), true);
				_logger.LogInformation(EventCode.DeviceKeyCache, "keys.db cache file deleted. DirectoryPath:[{0}]",
											   GetPath(PathType.Keys));
			}

			if (Directory.Exists(GetPath(PathType.Mailbox)))
			{
				// With deleteOutbox false, files are removed but any subdirectory named outbox, at
				// any depth, is kept with its contents.
				if (!deleteOutbox)
					deleteFiles(GetPath(PathType.Mailbox));
				else
					Directory.Delete(GetPath(PathType.Mailbox), true);
				_logger.LogInformation(EventCode.DeviceMailboxCache, "Mailbox cache deleted. DirectoryPath:[{0}]",
											   GetPath(PathType.Mailbox));
			}

			// Resolves the Caches storage location that getThumbnailStorage also uses, then
			// deletes it recursively if it exists.
			var thumbnailPath = _storage.GetStorageLocation(new StorageKey(StorageType.Caches, string.Empty));

			if (Directory.Exists(thumbnailPath))
			{
				Directory.Delete(thumbnailPath, true);
				_logger.LogInformation(EventCode.DeviceThumbnailCache,
											   "Thumbnail cache deleted. DirectoryPath:[{0}]", thumbnailPath);
			}
		}

		private string GetPath(PathType type)
		{
			if (string.IsNullOrEmpty(_basePath))
			{
				_basePath = _pathResolver();
				_keysDbPath = Path.Combine(_basePath, "keys.db");
				_mailboxDbPath = Path.Combine(_basePath, "mailboxes");
			}
			switch (type)
			{
				case PathType.Keys:
					return _keysDbPath;

				// Every type other than Keys returns the mailboxes directory.
				default:
					return _mailboxDbPath;
			}
		}

		public IKeyStorage GetKeyStorage()
		{
			// Builds a new SQLKeyStorage on each call, pointed at the keys.db path.
			return new SQLKeyStorage(GetPath(PathType.Keys), _crypto, _logger);
		}

		private void deleteFiles(string dir)
		{
			var info = new DirectoryInfo(dir);

			foreach (var file in info.GetFiles())
			{
				File.Delete(file.FullName);
			}

			var adhocs = info.GetDirectories().Where(x => x.Name != "outbox");

			foreach (var adhoc in adhocs)
			{
				{
					deleteFiles(adhoc.FullName);
					// Directory.Delete without recursion needs an empty folder. The recursive call
					// has just removed its files, so only folders still holding subdirectories,
					// such as an outbox, survive.
					if (!adhoc.EnumerateDirectories().Any())
						Directory.Delete(adhoc.FullName);
				}
			}
		}

		/// <summary>
		/// An IOException while reading one file's length is logged and that file counts as 0; the
		/// sizes of subfolders are added recursively.
		/// </summary>
		private long getTotalSize(DirectoryInfo directoryInfo)
		{
			long totalFileSize = 0;

			// Process all files directly under this folder
			var fileInfo = directoryInfo.GetFiles();
			foreach (var file in fileInfo)
			{
				try
				{
					// Get file size of files in the directory and add to total.
					totalFileSize += file.Length;
				}
				catch (IOException exception)
				{
					_logger.LogWarning(EventCode.DeviceCacheSizeError, exception,
											   "Failed to get file size. Filename: [{0}]", file.Name);
				}
			}

			// Process all sub-folders
			var directories = directoryInfo.GetDirectories();
			foreach (var direcotry in directories)
			{
				// Add the size of each sub-folder to the total
				totalFileSize += getTotalSize(direcotry);
			}

			return totalFileSize;
		}

		public async Task SetUserThumbnail(string Id, byte[] data)
		{
			var thumbnailLocation = getThumbnailStorage(Id);
			using (var thumbnailstream = _storage.Open(thumbnailLocation, StorageOpenFlags.Write))
			{
				// With null data the stream is still opened and closed, but nothing is written.
				if (data != null)
				{
					await thumbnailstream.WriteAsync(data, 0, data.Length);
				}
			}
		}


		public async Task<byte[]> GetUserThumbnail(string Id)
		{
			var thumbnailLocationCache = getThumbnailStorage(Id);
			StorageInfo info = _storage.GetInfo(thumbnailLocationCache);
			if (info.Exists)
			{
				var days = new TimeSpan(7, 0, 0, 0);
				// Example: a file modified 8 days ago exceeds 7 days and yields null, while one
				// modified 6 days ago goes on to the length check.
				if (DateTime.Now - info.LastModified.Value > days)
				{
					return null;
				}
				if (info.Length == 0)
				{
					return null;
				}

				var cacheContent = new byte[info.Length];
				{
					using (var thumbnailstream = _storage.Open(thumbnailLocationCache, StorageOpenFlags.Read))
					{
						int offset = 0, read;
						// Loops because ReadAsync may return fewer bytes than requested. It stops
						// when the buffer is full or the stream ends, and a shorter stream leaves
						// trailing zeros.
						while (offset < cacheContent.Length && (read = await thumbnailstream.ReadAsync(cacheContent, offset, cacheContent.Length - offset)) > 0)
							offset += read;
					}
					return cacheContent;
				}
			}

			return null;
		}

		private StorageKey getThumbnailStorage(string Id)
		{
			// Each user's thumbnail is Id/thumb.jpg under StorageType.Caches; the Id is used as
			// given.
			return new StorageKey(StorageType.Caches, Path.Combine(Id, "thumb.jpg"));
		}
	}
}
