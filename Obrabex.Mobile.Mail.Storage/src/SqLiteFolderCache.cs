/*
 * Caches one mail folder's messages in a SQLite database through Entity Framework Core, and keeps
 * attachment bytes and a sync-state string as plain files under the same path. Each public
 * operation opens a fresh MailboxContext through CreateContext, which registers SQLite, creates
 * the database and adds the ReportTag column the first time an instance uses it, and again after
 * Reset clears the flag. Most database operations are serialised by one process-wide mutex shared
 * by every instance. Each message row holds a CachedState level that Update only ever raises, so
 * Sync can insert bare placeholders that later gain headers and then bodies, while a Reset sync
 * action sets it back to 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Models;
using Obrabex.Mobile.Mail.Storage.models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Newtonsoft.Json;
using SQLitePCL;

namespace Obrabex.Mobile.Mail.Storage
{
    /// <summary>
    /// Folder cache backed by SQLite; _path is either a directory that holds mail.db, syncState and
    /// a files folder, or the literal shared in-memory connection string.
    /// </summary>
    public class SqLiteFolderCache : IFolderCache
    {
        private readonly ILogger _logger;
        private readonly string _path;
        /// <summary>
        /// Set once EnsureCreated and the schema check have succeeded for this instance; cleared
        /// only by Reset.
        /// </summary>
        private bool _initialised;

        /// <summary>
        /// Static, so every instance uses the same lock whatever its path. A Mutex may be
        /// re-acquired by the thread that owns it, which lets CreateContext take it again while a
        /// caller already holds it, provided each WaitOne is matched by a ReleaseMutex.
        /// </summary>
        private static readonly Mutex Lock = new Mutex();

        public SqLiteFolderCache(string path, ILogger logger)
        {
            _logger = logger;
            _path = path;
        }

        /// <summary>
        /// Deletes nothing; it only makes the next CreateContext run Batteries.Init, EnsureCreated
        /// and the schema check again.
        /// </summary>
        public void Reset()
        {
            _initialised = false;
        }

        /// <summary>
        /// Counts any row, placeholders included, so this can be true for an id that Get returns
        /// null for.
        /// </summary>
        public bool Contains(string id)
        {
            using (var context = CreateContext())
            {
                return context.Messages.Any(x => x.Id == id);
            }
        }

        /// <summary>
        /// Missing ids are a no-op; the save is wrapped in InvokeWithRetries with a count of 3.
        /// </summary>
        public void Remove(string id)
        {
            Lock.WaitOne();
            try
            {
                using (var context = CreateContext())
                {
                    Remove(context, id);
                    context.InvokeWithRetries(c => c.SaveChanges(), 3);
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Upsert: a new id is inserted at loadedState, while an existing row is merged by Update,
        /// which never lowers its state. A null message is ignored.
        /// </summary>
        public async Task Add(IMailMessage message, CachedState loadedState)
        {
            if (message == null)
            {
                return;
            }

            Lock.WaitOne();
            try
            {
                using (var context = CreateContext())
                {
                    var existing = context.Find<DBOMailMessage>(message.Id);
                    if (existing == null)
                    {
                        Add(context, message, loadedState);
                    }
                    else
                    {
                        Update(message, loadedState, context);
                    }

                    // A plain SaveChanges, without the retry wrapper the other writers use.
                    context.SaveChanges();
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        public CachedMessage Get(string mailId)
        {
            Lock.WaitOne();
            try
            {
                using (var c = CreateContext())
                {
                    // Attachments and recipients are loaded eagerly so FromDbo can map them before
                    // the context is disposed.
                    var val = c.Messages.Include(x => x.Attachments).Include(x => x.Recipients).FirstOrDefault(x => x.Id == mailId);
                    // A missing row and a placeholder row at CachedState.None both give null.
                    return val == null || val.CachedState == (int)CachedState.None
                        ? null
                        : new CachedMessage(val.FromDbo(), (CachedState)val.CachedState);
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// True only when every one of the count newest-first slots from startOffset holds a row
        /// above None. For offset 20 and count 10, if only 8 rows exist past 20, or 2 of the 10 are
        /// placeholders, the count is 8 and the result is false; count 0 gives true.
        /// </summary>
        public bool HasRange(int startOffset, int count)
        {
            Lock.WaitOne();
            try
            {
                using (var context = CreateContext())
                {
                    // Children are not included because only CachedState is read.
                    return GetRange(startOffset, count, false, context).Count(x => x.CachedState != (int)CachedState.None) == count;
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        public int TotalRecords()
        {
            Lock.WaitOne();
            try
            {
                using (var context = CreateContext())
                {
                    return context.Messages.Count();
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Unlike Get, placeholder rows are returned too, with their stored state.
        /// </summary>
        public IEnumerable<CachedMessage> GetRange(int startOffset, int count)
        {
            Lock.WaitOne();
            try
            {
                using (var context = CreateContext())
                {
                    // ToArray runs the query while the context is still open; the lazy query would
                    // fail after disposal.
                    return GetRange(startOffset, count, true, context).Select(x => new CachedMessage(CacheExtensions.FromDbo(x), (CachedState)x.CachedState)).ToArray();
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Only rows that already exist are changed; messages not in the cache are skipped
        /// silently, and all changes go out in one save.
        /// </summary>
        public void Update(IEnumerable<IMailMessage> messages, CachedState loadedState)
        {
            Lock.WaitOne();

            try
            {
                using (var context = CreateContext())
                {
                    foreach (var message in messages)
                    {
                        Update(message, loadedState, context);
                    }

                    context.InvokeWithRetries(c => c.SaveChanges(), 3);
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Applies the items in order inside one transaction, so either every action is stored or,
        /// on any exception, none is and the exception is rethrown.
        /// </summary>
        public void Sync(IEnumerable<CacheSync> syncItems)
        {
            Lock.WaitOne();
            _logger.LogInformation(
                EventIds.SyncChanges,
                "Applying bulk changes to cache. Path:[{0}] Total:[{1}]",
                _path,
                syncItems.Count());
            try
            {
                using (var context = CreateContext())
                using (var transaction = context.Database.BeginTransaction())
                {
                    try
                    {
                        foreach (var i in syncItems)
                        {
                            switch (i.Action)
                            {
                                case CacheSyncAction.Add:
                                    // Inserts a placeholder carrying only Id and TimeUtc at
                                    // CachedState.None; an id already present, or already added
                                    // earlier in this batch, is left untouched.
                                    Add(context, new MailMessage { Id = i.MessageId, TimeUtc = i.TimeUtc }, CachedState.None);
                                    break;
                                case CacheSyncAction.Remove:
                                    // Missing ids are ignored, so removing twice is harmless.
                                    Remove(context, i.MessageId);
                                    break;
                                case CacheSyncAction.Read:
                                    MarkAsRead(context, i.MessageId, i.IsRead);
                                    break;
                                case CacheSyncAction.Reset:
                                    // Drops the stored level to 0 so the message counts as not
                                    // downloaded; a later Update can raise it again.
                                    Reset(context, i.MessageId);
                                    break;
                            }
                        }

                        // Must run before Commit so the writes belong to the transaction.
                        context.InvokeWithRetries(c => c.SaveChanges(), 3);

                        transaction.Commit();

                        _logger.LogDebug(
                            EventIds.FolderChangesSaved,
                            "Successfully updated bulk folder changes. Path:[{0}]",
                            _path);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(
                            EventIds.FailedSavingFolderChanges,
                            e,
                            "Failed to apply bulk changes to mailbox folder. Reverting. Path:[{0}]",
                            _path);

                        transaction.Rollback();
                        throw;
                    }
                }
            }
            finally
            {
                Lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads files/&lt;safe name&gt; under _path. A missing file or a read error, which is
        /// logged, both give null; only a null or empty id throws.
        /// </summary>
        public byte[] GetAttachmentData(string fileId)
        {
            if (string.IsNullOrEmpty(fileId))
            {
                throw new ArgumentNullException("Invalid file ID");
            }

            _logger.LogInformation(
              EventIds.GettingAttachment,
              "Getting attachment from cache if it exists. FileId:[{0}]",
              fileId);

            try
            {
                var path = Path.Combine(_path, "files", fileId.ToSafeFileName());

                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                  EventIds.FailedGettingAttachment,
                  ex,
                  "Failed to read file from cached FileId:[{0}]",
                  fileId);
            }


            return null;
        }

        /// <summary>
        /// Creates the files folder when needed and overwrites any existing file. Write errors are
        /// logged and swallowed, so callers cannot tell whether the data was stored.
        /// </summary>
        public void WriteAttachmentData(string fileId, byte[] data)
        {
            if (string.IsNullOrEmpty(fileId))
            {
                throw new ArgumentNullException("Invalid file ID");
            }

            _logger.LogInformation(
                 EventIds.SavingAttachment,
                 "Storing attachment in cache. FileId:[{0}]",
                 fileId);

            try
            {
                var path = Path.Combine(_path, "files", fileId.ToSafeFileName());
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            catch (Exception ex)
            {
                _logger.LogError(
               EventIds.FailedGettingAttachment,
               ex,
               "Failed to write file to cache FileId:[{0}]",
               fileId);
            }
        }

        /// <summary>
        /// Backed by a syncState file and read from disk on every get; setting null or empty
        /// deletes the file.
        /// </summary>
        public string SyncState
        {
            get => ReadSyncState();
            set => WriteSyncState(value);
        }

        /// <summary>
        /// Depends only on the syncState file existing, not on the database or on _initialised.
        /// </summary>
        public bool Initialized => ReadSyncState() != null;

        /// <summary>
        /// Lower-cases the term and splits it on whitespace; every word must occur in the subject,
        /// the sender address or the display name, and also the preview when includePreview is set.
        /// An all-space term splits into empty words, which match any message with a non-null
        /// field. All rows are loaded into memory first, without attachments or recipients.
        /// </summary>
        public FolderCacheSearchResult Search(string searchTerm, int offset, int count, bool includePreview = false)
        {
            var terms = searchTerm.ToLower().Split();

            using (var context = CreateContext())
            {
                var items = (from x in context.Messages select new CachedMessage(x.FromDbo(), (CachedState)x.CachedState)).ToArray();
                IList<CachedMessage> results;

                if (includePreview)
                {
                    // This branch also drops placeholder rows at CachedState.None.
                    results = items.Where(m => m.LoadedState != CachedState.None &&
                                               terms.All(t =>
                                                   (m.Message.Subject?.ToLower().Contains(t) ?? false) ||
                                                   (m.Message.Sender?.Address?.ToLower().Contains(t) ?? false) ||
                                                   (m.Message.Sender?.DisplayName?.ToLower().Contains(t) ?? false) ||
                                                   (m.Message.Preview?.ToLower().Contains(t) ?? false)))
                        .OrderByDescending(i => i.Message?.TimeUtc)
                        .Skip(offset)
                        .ToList();
                }
                else
                {
                    results = items.Where(m => terms.All(t =>
                                                                (m.Message.Subject?.ToLower().Contains(t) ?? false) ||
                                                                (m.Message.Sender?.Address?.ToLower().Contains(t) ?? false) ||
                                                                (m.Message.Sender?.DisplayName?.ToLower().Contains(t) ?? false)))
                            .OrderByDescending(i => i.Message?.TimeUtc)
                            .Skip(offset)
                            .ToList();
                }

                // Skip ran before materialising and Take runs after, so HasMoreResults sees what
                // lies beyond the page. With 25 matches, offset 10 and count 10, results holds 15,
                // ten are returned and HasMoreResults is true.
                return new FolderCacheSearchResult
                {
                    Messages = results.Take(count),
                    HasMoreResults = results.Count > count
                };
            }
        }

        /// <summary>
        /// Never overwrites: if Find sees the id, either tracked in this context or stored, nothing
        /// is added.
        /// </summary>
        private void Add(MailboxContext context, IMailMessage message, CachedState loadedState)
        {
            var dbo = context.Find<DBOMailMessage>(message.Id);
            if (dbo != null)
            {
                return;
            }

            context.Messages.Add(message.ToDbo(loadedState));

            _logger.LogDebug(
                EventIds.ItemAdded,
                "Added item to folder cache. ItemId:[{0}]",
                message.Id);
        }

        /// <summary>
        /// Attachments and recipients are included so they are tracked with the parent when it is
        /// removed.
        /// </summary>
        private void Remove(MailboxContext context, string messageId)
        {
            var dbo = context.Messages
                .Include(x => x.Attachments)
                .Include(x => x.Recipients)
                .FirstOrDefault(x => x.Id == messageId);

            if (dbo != null)
            {
                context.Remove(dbo);

                _logger.LogDebug(
                    EventIds.ItemRemoved,
                    "Removed item from folder cache. ItemId:[{0}]",
                    messageId);
            }
        }

        /// <summary>
        /// Changes only the Read flag; an unknown id is a no-op.
        /// </summary>
        private void MarkAsRead(MailboxContext context, string messageId, bool isRead)
        {
            var dbo = context.Messages.Find(messageId);

            if (dbo != null)
            {
                dbo.Read = isRead;

                _logger.LogDebug(
                  EventIds.ItemRead,
                  "Marking email as read. ItemId:[{0}]",
                  messageId);
            }
        }

        /// <summary>
        /// Merges by level, relying on the enum's numeric order. Below Minimum only the state can
        /// rise; at Minimum or above, header fields, recipients and attachments are replaced; only
        /// Full also writes the bodies. Rows that do not exist are not created.
        /// </summary>
        private void Update(IMailMessage message, CachedState loadedState, MailboxContext context)
        {
            var dbo = context.Find<DBOMailMessage>(message.Id);
            if (dbo != null)
            {
                if ((int)loadedState >= (int)CachedState.Minimum)
                {
                    dbo.Subject = message.Subject;
                    dbo.TimeUtc = message.TimeUtc;
                    dbo.Read = message.Read;
                    dbo.IsDraft = message.MessageType == MessageType.Drafts;
                    dbo.Preview = message.Preview;
                    dbo.Sender = JsonConvert.SerializeObject(message.Sender);
                    // Encrypted means any attachment name ends in ".switch", ignoring case; a null
                    // file name counts as empty.
                    dbo.IsEncrypted = message.Attachments?.Any(attachment => (attachment.Filename ?? "").EndsWith(".switch", StringComparison.OrdinalIgnoreCase)) ?? false;
                    dbo.HasAttachments = message.Attachments?.Any() ?? false;
                    dbo.Classification = message.Classification?.Id;
                    dbo.Type = message.MessageType;
                    dbo.ReportTag = message.ReportTag;

                    UpdateRecipients(context, message.Id, message.To, RecipientType.To);
                    UpdateRecipients(context, message.Id, message.Cc, RecipientType.Cc);
                    UpdateRecipients(context, message.Id, message.Bcc, RecipientType.Bcc);

                    // Attachments are replaced by delete-then-insert, and regular and inline
                    // attachments share the same table.
                    context.RemoveRange(context.Attachments.Where(x => x.MessageId == message.Id));

                    if (message.Attachments != null)
                    {
                        context.Attachments.AddRange(message.Attachments.Select(x => x.ToDbo(message.Id)));
                    }

                    if (message?.MessageBody?.InlineAttachments != null)
                    {
                        context.Attachments.AddRange(message.MessageBody.InlineAttachments.Select(x => x.ToDbo(message.Id)));
                    }
                }

                // Below Full, any body already stored is kept rather than cleared.
                if (loadedState == CachedState.Full)
                {
                    dbo.PlainTextBody = message.MessageBody?.PlainText;
                    dbo.HtmlMessageBody = message.MessageBody?.Html;
                }

                // The level never drops here: a Full row updated at Minimum gets new header fields
                // but stays Full and keeps its body.
                dbo.CachedState = Math.Max(dbo.CachedState, (int)loadedState);

                context.Update(dbo);

                _logger.LogDebug(
                  EventIds.ItemUpdated,
                  "Updated item in folder cache. ItemId:[{0}]",
                  message.Id);
            }
        }

        private void Reset(MailboxContext context, string messageId)
        {
            var dbo = context.Messages.Find(messageId);
            if (dbo != null)
            {
                dbo.CachedState = 0;

                _logger.LogDebug(
                    EventIds.ItemReset,
                    "Setting item as not downloaded. ItemId:[{0}]",
                    messageId);
            }
        }

        /// <summary>
        /// Replaces only the recipients of the given type; a null list clears them.
        /// </summary>
        private void UpdateRecipients(MailboxContext context, string messageId, IEnumerable<MailRecipient> recipient, RecipientType type)
        {
            context.RemoveRange(context.Recipients.Where(x => x.MessageId == messageId && x.RecipientType == type));
            context.AddRange((recipient ?? Array.Empty<MailRecipient>()).Select(x => x.ToDbo(messageId, type)));
        }

        // Using memory;mode=memory;cache=shared keeps the in memory database alive for the lifetime of the application
        // As DB Connection instances are not thread safe we need to open a new connection every time
        private MailboxContext CreateContext()
        {
            // Registers the bundled SQLite provider before any connection is opened; this repeats
            // on each call until initialisation succeeds.
            if (!_initialised)
            {
                Batteries.Init();
            }

            var path = _path;

            // Any other value is treated as a directory, created if absent, with the database at
            // mail.db inside it.
            if (path != "memory;mode=memory;cache=shared")
            {
                if (!Directory.Exists(_path))
                {
                    _logger.LogDebug(
                        EventIds.CreatingFolderCache,
                        "Creating SQL Mailbox cache Path:[{0}]",
                        _path);

                    Directory.CreateDirectory(_path);
                }

                path = Path.Combine(_path, "mail.db");
            }

            var context = new MailboxContext(path);

            // Double-checked: the outer test skips locking once ready, and the inner test after
            // WaitOne lets only one thread run EnsureCreated and the schema upgrade.
            if (!_initialised)
            {
                Lock.WaitOne();
                try
                {
                    if (!_initialised)
                    {
                        context.Database.EnsureCreated();

                        UpdateSchemaIfNecessary(context);
                        // Set only after both steps succeed, so an exception leaves the flag false
                        // and the next call tries again.
                        _initialised = true;
                    }
                }
                finally
                {
                    Lock.ReleaseMutex();
                }
            }

            return context;
        }

        private void UpdateSchemaIfNecessary(MailboxContext context)
        {
            try
            {
                var queryResult = context
                   .Set<QueryResult>()
                   .FromSqlRaw("SELECT COUNT(1) AS Count FROM pragma_table_info('Messages') WHERE name='ReportTag';")
                   .ToArray()
                   .FirstOrDefault();

                if (queryResult.Count == 0)
                {
                    context.Database.ExecuteSqlRaw("ALTER TABLE Messages ADD COLUMN ReportTag TEXT");
                }
            }
            catch (Microsoft.Data.Sqlite.SqliteException ex)
            {
                // Rethrown so CreateContext does not mark the instance initialised.
                _logger.LogError(Obrabex.Mobile.Common.CommonLoggingEventCodes.MailboxContextUpgradeSchemaFailed, ex, "There was an unexpected error when checking and upgrading the MailboxContext schema");
                throw;
            }
        }

        /// <summary>
        /// Newest first by TimeUtc, with Skip and Take kept in the query. The result is lazy, so
        /// callers must materialise it before the context is disposed.
        /// </summary>
        private IQueryable<DBOMailMessage> GetRange(int startOffset, int count, bool includeChildren, MailboxContext context)
        {
            IQueryable<DBOMailMessage> results = context.Messages;
            if (includeChildren)
            {
                results = results.Include(x => x.Attachments).Include(x => x.Recipients);
            }

            return results
                .OrderByDescending(i => i.TimeUtc)
                .Skip(startOffset)
                .Take(count);
        }

        /// <summary>
        /// Null or empty deletes the file instead of writing an empty one, which keeps Initialized
        /// false. Unlike attachment writes, failures are rethrown after logging.
        /// </summary>
        private void WriteSyncState(string syncState)
        {
            var path = Path.Combine(_path, "syncState");

            _logger.LogInformation(
                EventIds.WriteSyncState,
                "Writing folder sync state state:[{0}] path:[{1}]",
                syncState,
                path);

            try
            {
                if (!string.IsNullOrEmpty(syncState))
                {
                    File.WriteAllText(path, syncState);
                }
                else
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    EventIds.WriteSyncState,
                    ex,
                    "Failed to write sync state");
                throw;
            }
        }

        /// <summary>
        /// Null when no file exists; read errors are logged and rethrown.
        /// </summary>
        private string ReadSyncState()
        {
            var path = Path.Combine(_path, "syncState");

            _logger.LogInformation(
                EventIds.ReadSyncState,
                "Reading folder sync state path[{0}]",
                path);

            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    EventIds.ReadSyncState,
                    ex,
                    "Failed to read sync state");
                throw;
            }
        }
    }
}
