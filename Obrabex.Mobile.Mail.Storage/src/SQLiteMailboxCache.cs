/*
 * Keeps a mailbox's folder tree in a per-mailbox SQLite database through Entity Framework Core,
 * and hands out per-folder caches and an outbox stored in directories beside it. Every database
 * method takes the shared semaphore, opens a fresh context through CreateContext, does its work,
 * disposes the context and releases the semaphore in a finally block. The first CreateContext call
 * on an instance initialises the SQLite provider, creates the schema and upgrades older tables;
 * Reset clears that flag so the next call repeats those steps. Folder rows form a tree through
 * their SubFolders collections, and reads rebuild it recursively from the rows flagged as top
 * level.
 */
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Storage.keys;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Mail.Storage.models;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using SQLitePCL;

namespace Obrabex.Mobile.Mail.Storage
{
    using static EventIds;

    public class SQLiteMailboxCache : IMailboxCache
    {
        /// <summary>
        /// Static with a count of one, so database work from every instance in the process runs one
        /// call at a time. It is entered with a blocking Wait, even inside the async methods.
        /// </summary>
        private static readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static, so folder caches are shared by every instance and survive until Reset clears the
        /// factory.
        /// </summary>
        private static readonly CacheFactory<IFolderCache> FolderFactory = new CacheFactory<IFolderCache>();

        private readonly object _outboxLock = new object();

        /// <summary>
        /// Held per instance despite the prefix and created lazily under _outboxLock in GetOutbox.
        /// </summary>
        private IOutbox s_outbox;

        private readonly IDeviceCrypto _crypto;
        private readonly ILogger _logger;
        private readonly string _mailboxId;
        private readonly string _path;
        private readonly string _syncStatePath;

        /// <summary>
        /// Set only after the first context has created the schema and passed the upgrade check, so
        /// a failed upgrade leaves it false and the next call tries again.
        /// </summary>
        private bool _initialised;

        public SQLiteMailboxCache(string path, string mailboxId, IDeviceCrypto crypto, ILogger logger)
        {
            _path = path;
            _logger = logger;
            _mailboxId = mailboxId;
            _crypto = crypto;
            _syncStatePath = Path.Combine(_path, "syncstate");
        }

        public async Task Save(IEnumerable<IMailboxFolder> topLevelFolders)
        {
            Semaphore.Wait();
            _logger.LogInformation(SavingFolders, "Storing downloaded folder structure to cache.");

            try
            {
                // The removal and the inserts are saved by one SaveChanges call, so the table is
                // not left empty between them.
                using (FolderContext context = CreateContext())
                {
                    //clearing the old data is quicker than upadting it due to the number of add/remove events that need fired
                    context.Folders.RemoveRange(context.Folders);

                    // Count() enumerates the sequence once here and the foreach enumerates it
                    // again, so the input must be re-enumerable.
                    var dboFolders = new List<DBOFolder>(topLevelFolders.Count());

                    foreach (IMailboxFolder mailboxFolder in topLevelFolders)
                    {
                        // Conversions are awaited one at a time, keeping the list in the input
                        // order.
                        dboFolders.Add(await mailboxFolder.ToDbo(isTopLevel: true));
                    }

                    await context.Folders.AddRangeAsync(dboFolders);

                    await context.SaveChangesAsync();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public async Task AddFolder(IMailboxFolder folder, bool isTopLevel = false)
        {
            Semaphore.Wait();
            _logger.LogInformation(SavingFolders, "Adding downloaded folder to cache.");

            try
            {
                using (FolderContext context = CreateContext())
                {
                    // A folder is found by Id anywhere in the table, not just at the level where
                    // it would be added.
                    DBOFolder existingFolder = context.Folders.FirstOrDefault(f => f.Id == folder.Id);

                    //may already be saved if initial sync has already been executed before
                    if (existingFolder != null)
                    {
                        // An existing row is left as it is, so calling this again does not
                        // duplicate or overwrite a folder.
                        return;
                    }

                    // isTopLevel defaults to false, so callers must pass true for root folders or
                    // GetAllFolders will not reach them.
                    await context.Folders.AddAsync(await folder.ToDbo(isTopLevel: isTopLevel));

                    await context.SaveChangesAsync();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public async Task RemoveFolder(CachedMailboxFolder folder)
        {
            Semaphore.Wait();
            _logger.LogInformation(SavingFolders, "Removing non existing folder from cache.");

            try
            {
                using (FolderContext context = CreateContext())
                {
                    DBOFolder exisitngFolder = context.Folders.FirstOrDefault(f => f.Id == folder.Id);

                    if (exisitngFolder is null)
                    {
                        return;
                    }

                    context.Folders.Remove(exisitngFolder);

                    await context.SaveChangesAsync();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public async Task<IEnumerable<CachedMailboxFolder>> GetAllFolders()
        {
            Semaphore.Wait();
            _logger.LogInformation(ReadFolders, "Getting folder structure from cache.");

            try
            {
                using (FolderContext context = CreateContext())
                {
                    // Only the Ids of top-level rows are fetched here; each tree is then loaded by
                    // GetRecursive on the same context.
                    var topLevelFolders = await context.Folders.Where(f => f.IsTopLevel)
                                                               .Select(f => f.Id)
                                                               .ToArrayAsync();

                    var folders = new List<DBOFolder>(topLevelFolders.Length);

                    foreach (var topLevelFolder in topLevelFolders)
                    {
                        folders.Add(GetRecursive(topLevelFolder, context));
                    }

                    // The projection is deferred, so FromDBO runs when the caller enumerates,
                    // after the context is disposed and the semaphore released, and it only sees
                    // objects already loaded.
                    return folders.Select(f => f.FromDBO());
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public CachedMailboxFolder GetFolder(string folderId)
        {
            Semaphore.Wait();
            _logger.LogInformation(GetSingleFolder, "Getting folder from cache if it exists. FolderId:[{0}]", folderId);

            try
            {
                using (FolderContext context = CreateContext())
                {
                    // Unlike GetFolderWithSubFolders, this query does not include subfolders.
                    DBOFolder folder = context.Folders.FirstOrDefault(f => f.Id == folderId);

                    if (folder == null)
                    {
                        return null;
                    }

                    return folder.FromDBO();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public CachedMailboxFolder GetFolderWithSubFolders(string folderId)
        {
            Semaphore.Wait();
            _logger.LogInformation(GetSingleFolder, "Getting folder from cache if it exists. FolderId:[{0}]", folderId);

            try
            {
                using (FolderContext context = CreateContext())
                {
                    // Include loads only the direct children; their own children are not loaded by
                    // this query.
                    DBOFolder folder = context.Folders.Include(f => f.SubFolders).FirstOrDefault(f => f.Id == folderId);

                    if (folder == null)
                    {
                        return null;
                    }

                    return folder.FromDBO();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public void UpdateUnreadCount(string folderId, int unreadCount)
        {
            Semaphore.Wait();
            _logger.LogInformation(UpdatingFolder,
                                   "Updating folder unread count in cache if it exists. FolderId:[{0}]",
                                   folderId);

            try
            {
                using (FolderContext context = CreateContext())
                {
                    DBOFolder folder = context.Folders.FirstOrDefault(f => f.Id == folderId);

                    if (folder == null)
                    {
                        return;
                    }

                    // Only the count is changed; a missing folder is skipped silently rather than
                    // created.
                    folder.UnreadCount = unreadCount;

                    context.Folders.Update(folder);

                    context.SaveChanges();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public void SetExpanded(string folderId, bool expanded)
        {
            Semaphore.Wait();
            _logger.LogInformation(UpdatingFolder,
                                   "setting folder expanded in cache if it exists. FolderId:[{0}]",
                                   folderId);

            try
            {
                using (FolderContext context = CreateContext())
                {
                    DBOFolder folder = context.Folders.FirstOrDefault(f => f.Id == folderId);

                    if (folder == null)
                    {
                        return;
                    }

                    folder.IsExpanded = expanded;

                    context.Folders.Update(folder);

                    context.SaveChanges();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public void UpdateFolder(CachedMailboxFolder folder)
        {
            Semaphore.Wait();
            _logger.LogInformation(UpdatingFolder,
                                  "Updating folder in cache if it exists. DisplayName:[{1}] FolderId:[{0}]",
                                  folder?.Id,
                                  folder?.DisplayName);

            try
            {
                using (FolderContext context = CreateContext())
                {
                    // Direct children are loaded so UpdateSubFolders can compare them with the
                    // incoming list.
                    DBOFolder dboFolder = context.Folders.Include(dbFolder => dbFolder.SubFolders)
                                                         .FirstOrDefault(f => f.Id == folder.Id);

                    if (dboFolder == null)
                    {
                        return;
                    }

                    UpdateFolderProperties(folder,
                                           dboFolder);

                    // A null SubFolders list leaves the stored children untouched, while an empty
                    // list removes all of them.
                    if (folder.SubFolders != null)
                    {
                        UpdateSubFolders(folder,
                                         dboFolder,
                                         context);

                        HandleLazyCreatedOrphans(folder,
                                                 dboFolder,
                                                 context);
                    }

                    context.Folders.Update(dboFolder);

                    context.SaveChanges();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        private static void UpdateSubFolders(CachedMailboxFolder folder,
                                             DBOFolder dboFolder,
                                             FolderContext context)
        {
            // Removals are collected and applied after the loop because changing a collection
            // while a foreach walks it throws.
            var removedFolders = new List<DBOFolder>();

            foreach (DBOFolder subFolder in dboFolder.SubFolders)
            {
                // Example: stored children A and B with incoming children B and C mark A as
                // removed, update B's properties and leave C for the add loop below.
                bool folderRemoved = folder.SubFolders.All(mailboxFolder => mailboxFolder.Id != subFolder.Id);

                //remove any folders that don't exist
                if (folderRemoved)
                {
                    removedFolders.Add(subFolder);

                    continue;
                }

                //update any folders that have change
                if (folder.SubFolders.Any(mailboxFolder => mailboxFolder.Id == subFolder.Id))
                {
                    UpdateFolderProperties(folder.SubFolders.FirstOrDefault(mailboxFolder => mailboxFolder.Id == subFolder.Id), subFolder);
                }
            }

            foreach (DBOFolder removedFolder in removedFolders)
            {
                // Removal only detaches the child from this parent's collection; the row is not
                // removed from context.Folders here.
                dboFolder.SubFolders.Remove(removedFolder);
            }

            //add any folders that don't exist
            foreach (CachedMailboxFolder addedFolder in folder.SubFolders.Where(mailboxFolder => dboFolder.SubFolders.All(folder1 => mailboxFolder.Id != folder1.Id)))
            {
                //this is a hack to resolve an issue where folders have manually been added to slow down database writes
                //and lazy loading folder creation doesn't complete before the refresh completes. When it does run after the refresh
                //the folders are added to both the root and the folder with no subfolders. This was a minor issue due to the cache being purged during each refresh
                //but causes duplicate folders to be added to the cache. 
                //this section of code ensures that these have been resolved before adding anything new

                DBOFolder orphanedFolder = context.Folders.FirstOrDefault(folder1 => folder1.Id == addedFolder.Id);

                if (orphanedFolder != null)
                {
                    context.Folders.Remove(orphanedFolder);
                }

                // The child is built from the incoming data with false passed to ToDboCached.
                dboFolder.SubFolders.Add(addedFolder.ToDboCached(false));
            }
        }

        /// <summary>
        /// Copies the five display and state fields; Id, IsInitialized and SubFolders are left as
        /// stored.
        /// </summary>
        private static void UpdateFolderProperties(CachedMailboxFolder folder, DBOFolder dboFolder)
        {
            dboFolder.UnreadCount = folder.UnreadCount;
            // The enum is stored as its integer value.
            dboFolder.Type = (int)folder.Type;
            dboFolder.DisplayName = folder.DisplayName;
            dboFolder.HasSubFolders = folder.HasSubFolders;
            dboFolder.IsExpanded = folder.IsExpanded;
        }

        //on occasion we need to handle the cache state when a user has manually performed an initial sync
        //we handle this by lazy creating folders but sometimes this can result in the root and
        //subfolders being created instead of the correct structure. This method ensures that we
        //move the lazy created ones into the correct position in the cache and removes any duplicates.
        private static void HandleLazyCreatedOrphans(CachedMailboxFolder folder,
                                                     DBOFolder dboFolder,
                                                     FolderContext context)
        {
            // Runs after UpdateSubFolders for the same folder, so it only acts on incoming
            // subfolders still missing from this parent's children.
            foreach (CachedMailboxFolder subFolder in folder.SubFolders)
            {
                //if the folder has been lazy created at a root level then any file within it will also have been lazy created
                if (dboFolder.SubFolders == null ||
                    dboFolder.SubFolders.All(e => e.Id != subFolder.Id))
                {
                    // A row found here exists somewhere other than under this parent.
                    if (context.Folders.Any(f => f.Id == subFolder.Id))
                    {
                        //if this folder exists its because it has been lazy loaded and is in the incorrect position - move it into position
                        DBOFolder msft = context.Folders.First(f => f.Id == subFolder.Id);

                        if (dboFolder.SubFolders == null)
                        {
                            // A null collection is replaced before adding so the moved folder has
                            // somewhere to go.
                            dboFolder.SubFolders = new List<DBOFolder>();
                        }

                        dboFolder.SubFolders.Add(msft);


                        context.Folders.Remove(msft);
                        context.Folders.Update(dboFolder);

                        // Changes are saved once per moved folder, inside the loop, rather than
                        // once at the end.
                        context.SaveChanges();
                    }
                }
            }
        }

        public IFolderCache GetFolderCache(string folderId)
        {
            // Each folder gets its own directory under the mailbox's folders directory;
            // CreateDirectory does nothing if it already exists.
            string folderPath = Path.Combine(_path, _mailboxId, "folders", folderId);
            Directory.CreateDirectory(folderPath);

            // The path is passed with a creator lambda, so a new SqLiteFolderCache is built only
            // when the factory calls the lambda.
            return FolderFactory.GetFolderCache(folderPath, () => new SqLiteFolderCache(folderPath, _logger));
        }

        public IOutbox GetOutbox()
        {
            lock (_outboxLock)
            {
                // The check and the creation run inside the lock, so concurrent callers on one
                // instance get the same outbox.
                if (s_outbox is null)
                {
                    string outboxPath = Path.Combine(_path, _mailboxId, "outbox");

                    Directory.CreateDirectory(outboxPath);

                    // The device crypto is handed to the outbox.
                    s_outbox = new FileSystemOutbox(outboxPath,
                                                    _crypto,
                                                    _logger);
                }

                return s_outbox;
            }
        }

        /// <summary>
        /// Works on the file system only and does not take the semaphore, so it can run alongside
        /// database calls.
        /// </summary>
        public void PurgeCache(TimeSpan expiry)
        {
            _logger.LogInformation(PurgingCache, "Purging cache of old files. Threshold:[{0}]", expiry);

            string folderPath = Path.Combine(_path, _mailboxId, "folders");

            if (!Directory.Exists(folderPath))
            {
                return;
            }

            // Files are looked for two directory levels below the folders directory; files at
            // other depths are not examined.
            foreach (string accountFolder in Directory.GetDirectories(folderPath))
            {
                foreach (string folder in Directory.GetDirectories(accountFolder))
                {
                    foreach (string file in Directory.GetFiles(folder))
                    {
                        try
                        {
                            // Example: with an expiry of seven days, a file last accessed ten days
                            // ago gives a time three days in the past and is deleted, while one
                            // accessed two days ago is kept.
                            if (File.GetLastAccessTime(file)
                                    .ToUniversalTime() + expiry < DateTime.UtcNow)
                            {
                                File.Delete(file);
                                _logger.LogDebug(PurgedFile,"File was removed from cache due to being too old. FolderPath:[{0}]", file);
                            }
                        }
                        catch (Exception e)
                        {
                            // Each file has its own try block, so one locked or missing file is
                            // logged and the loop moves on to the rest.
                            _logger.LogWarning(FailedPurgingOldCacheFile, e, "Failed to purge cache file path:[{0}]", file);
                        }
                    }
                }
            }
        }
        
        public bool IsFolderInitialized(string folderId)
        {
            Semaphore.Wait();

            try
            {
                using (FolderContext context = CreateContext())
                {
                    DBOFolder folder = context.Folders.FirstOrDefault(f => f.Id == folderId);

                    if (folder == null)
                    {
                        // A folder not yet in the cache counts as not initialised.
                        return false;
                    }

                    return folder.IsInitialized;
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public void SetFolderInitialized(string folderId)
        {
            Semaphore.Wait();
            _logger.LogInformation(SettingFolderAsInitialized,
                                  "Setting folder as being initialized if it exists.");

            try
            {
                using (FolderContext context = CreateContext())
                {
                    DBOFolder folder = context.Folders.FirstOrDefault(f => f.Id == folderId);

                    if (folder == null)
                    {
                        return;
                    }

                    // Nothing else in this class sets the flag back to false.
                    folder.IsInitialized = true;

                    context.Folders.Update(folder);

                    context.SaveChanges();
                }
            }
            finally
            {
                Semaphore.Release();
            }
        }

        public void Reset()
        {
            // Forces the next CreateContext to re-run provider initialisation, EnsureCreated and
            // the schema check.
            _initialised = false;
            FolderFactory.Reset();
        }
        
        /// <summary>
        /// Depth-first: each child is replaced by a fresh instance with its own children loaded,
        /// down to the leaves. The Id must exist in the table, as the loop reads folder.SubFolders
        /// without a null check.
        /// </summary>
        private DBOFolder GetRecursive(string folderId,
                                       FolderContext context)
        {
            DBOFolder folder = context.Folders.Include(f => f.SubFolders).FirstOrDefault(f => f.Id == folderId);

            for (int index = 0; index < folder.SubFolders.Count; index++)
            {
                folder.SubFolders[index] = GetRecursive(folder.SubFolders[index].Id,
                                                        context);
            }

            // Children at every level are sorted by DisplayName with the default string comparer;
            // the top-level list built by GetAllFolders keeps the query order.
            folder.SubFolders = folder.SubFolders.OrderBy(f => f.DisplayName)
                                       .ToList();

            return folder;
        }

        private FolderContext CreateContext()
        {
            if (!_initialised)
            {
                // Initialises the SQLitePCL native provider before any connection is opened on
                // this instance.
                Batteries.Init();
            }

            string folderPath = _path;

            // This in-memory connection value is passed through as is; any other value is treated
            // as a base directory holding one database file per mailbox, at base, mailbox Id,
            // folders.db.
            if (_path != "memory;mode=memory;cache=shared")
            {
                folderPath = Path.Combine(_path, _mailboxId);

                if (!Directory.Exists(folderPath))
                {
                    Directory.CreateDirectory(folderPath);
                }

                folderPath = Path.Combine(folderPath, "folders.db");
            }

            // Each call builds a new context that the caller owns and must dispose.
            var folderContext = new FolderContext(folderPath);

            if (!_initialised)
            {
                // EnsureCreated builds the schema only when the database does not exist, so older
                // databases keep their table and rely on the upgrade check that follows.
                folderContext.Database.EnsureCreated();

                UpdateFolderSchemeIfNecessary(folderContext);

                _initialised = true;
            }

            return folderContext;
        }

        private void UpdateFolderSchemeIfNecessary(FolderContext context)
        {
            try
            {
                var results = context.Set<QueryResult>()
                                     .FromSqlRaw("SELECT COUNT(1) AS Count FROM pragma_table_info('Folders') WHERE name='HasSubFolders';")
                                     .ToArray();

                //check if column exists in table
                if (results.FirstOrDefault()
                           .Count == 0)
                {
                    // Both columns start at -1 on existing rows, marking values not yet known.
                    context.Database
                           .ExecuteSqlRaw("ALTER TABLE Folders ADD COLUMN HasSubFolders INTEGER DEFAULT (-1)");

                    context.Database
                           .ExecuteSqlRaw("ALTER TABLE Folders ADD COLUMN IsExpanded INTEGER DEFAULT (-1)");

                    //populate any lost data
                    context.Database
                           .ExecuteSqlRaw("UPDATE Folders as f1 Set HasSubFolders = IFNULL((SELECT 1 from Folders as f2 where f2.DBOFolderId = f1.Id) , 0) WHERE HasSubFolders < 0");
                }
            }
            catch (SqliteException e)
            {
                _logger.LogError(CommonLoggingEventCodes.MailboxContextUpgradeSchemaFailed, e, "There was an unexpected error when checking and upgrading the MailboxContext schema");
                // Rethrowing leaves _initialised false in CreateContext, so the next context
                // creation repeats the check.
                throw;
            }
        }
    }
}
