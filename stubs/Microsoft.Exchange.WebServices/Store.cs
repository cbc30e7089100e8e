// Stand-in for the Exchange server behind the EWS managed API: a mail store on the local disk, and
// MailStore, the way to make accounts, folders and mail in it. Nothing reaches the network.
//
// <EWS_STORE_DIR>/<server>/<account address>/
//     account.json                  password hash and display name
//     events.log                    one JSON line per change, numbered: the source of sync states and pull events
//     <folder id>/folder.json       display name, parent folder id, well-known name, folder class
//     <folder id>/<item id>.<flags>.eml   a message as MIME; flags R = read, D = draft, - = neither
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Exchange.WebServices.Data;
using MimeKit;

namespace EwsStore
{
    /// <summary>Makes accounts, folders and mail in the local store that stands in for the Exchange server.</summary>
    public static class MailStore
    {
        /// <summary>The environment variable naming the store's data folder.</summary>
        public const string DirectoryVariable = "EWS_STORE_DIR";

        public static string Root => string.IsNullOrEmpty(Environment.GetEnvironmentVariable(DirectoryVariable))
            ? Path.Combine(Path.GetTempPath(), "ews-store")
            : Environment.GetEnvironmentVariable(DirectoryVariable);

        /// <summary>Makes an account with its root folder and the well-known mail folders; the server is the host name the user types.</summary>
        public static void CreateAccount(string server, string address, string password, string displayName = null)
        {
            lock (StoreAccount.Lock)
            {
                StoreAccount.Create(server, address, password, displayName);
            }
        }

        /// <summary>Makes a folder under a well-known folder (by name, e.g. Inbox) or a folder id; gives the new folder's id.</summary>
        public static string CreateFolder(string server, string address, string parent, string displayName)
        {
            lock (StoreAccount.Lock)
            {
                var account = StoreAccount.Find(server, address);
                var parentFolder = account.Folder(Enum.TryParse(parent, true, out WellKnownFolderName name) ? new FolderId(name) : new FolderId(parent));
                return account.AddFolder(parentFolder.Id, displayName, null).Id;
            }
        }

        /// <summary>Puts a message into the account's Inbox as new, unread mail; gives its item id.</summary>
        public static string Deliver(string server, string address, MimeMessage message)
        {
            lock (StoreAccount.Lock)
            {
                return StoreAccount.Find(server, address).Deliver(message);
            }
        }
    }
}

namespace Microsoft.Exchange.WebServices.Data
{
    internal class AccountInfo
    {
        public string PasswordHash { get; set; }
        public string DisplayName { get; set; }
    }

    internal class FolderInfo
    {
        public string DisplayName { get; set; }
        public string ParentId { get; set; }
        public string WellKnownName { get; set; }
        public string FolderClass { get; set; }
        public bool Hidden { get; set; }
    }

    internal class StoreEvent
    {
        public long Seq { get; set; }
        public string Kind { get; set; }
        public bool IsFolder { get; set; }
        public string FolderId { get; set; }
        public string ItemId { get; set; }
        public string OldFolderId { get; set; }
        public string OldItemId { get; set; }
        public bool IsRead { get; set; }
        public DateTime Time { get; set; }
    }

    internal class StoreFolder
    {
        public string Id;
        public string Dir;
        public FolderInfo Info;

        public IEnumerable<StoreItem> Items() => Directory.GetFiles(Dir, "*.eml").Select(StoreItem.FromPath);

        public StoreItem Item(string itemId) => Directory.GetFiles(Dir, itemId + ".*.eml").Select(StoreItem.FromPath).FirstOrDefault();
    }

    internal class StoreItem
    {
        public string Id;
        public string FolderId;
        public string Path;
        public bool IsRead;
        public bool IsDraft;

        public static StoreItem FromPath(string path)
        {
            var parts = System.IO.Path.GetFileName(path).Split('.');
            return new StoreItem
            {
                Id = parts[0], FolderId = System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path)), Path = path,
                IsRead = parts[1].Contains('R'), IsDraft = parts[1].Contains('D')
            };
        }

        public static string FileName(string id, bool read, bool draft) => $"{id}.{(read ? "R" : "")}{(draft ? "D" : "")}{(read || draft ? "" : "-")}.eml";

        public MimeMessage Load() => MimeMessage.Load(Path);

        public DateTime Received => File.GetLastWriteTimeUtc(Path);
    }

    /// <summary>One account of the store. Callers hold <see cref="Lock"/>.</summary>
    internal class StoreAccount
    {
        public static readonly object Lock = new object();

        private static readonly string[] WellKnownFolders = { "Inbox", "Drafts", "SentItems", "DeletedItems", "Outbox", "JunkEmail" };
        private static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>
        {
            { "SentItems", "Sent Items" }, { "DeletedItems", "Deleted Items" }, { "JunkEmail", "Junk Email" }
        };

        private StoreAccount(string server, string address, string dir)
        {
            Server = server;
            Address = address;
            Dir = dir;
        }

        public string Server { get; }
        public string Address { get; }
        public string Dir { get; }
        public AccountInfo Info => Read<AccountInfo>(Path.Combine(Dir, "account.json"));

        private static string ServerDir(string server) => Path.Combine(EwsStore.MailStore.Root, server.ToLowerInvariant());

        private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password ?? "")));

        private static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path));

        private static void Write(string path, object value) => File.WriteAllText(path, JsonSerializer.Serialize(value));

        public static StoreAccount Find(string server, string address)
        {
            var dir = Path.Combine(ServerDir(server), address.ToLowerInvariant());
            return File.Exists(Path.Combine(dir, "account.json")) ? new StoreAccount(server, address.ToLowerInvariant(), dir) : null;
        }

        /// <summary>The account that the service's URL and credentials name; fails as a refused or unanswered request.</summary>
        public static StoreAccount Open(ExchangeService service)
        {
            var host = service.Url?.Host ?? string.Empty;

            if (!Directory.Exists(ServerDir(host)))
            {
                throw ServiceRequestException.NoServer(host);
            }

            var credentials = service.Credentials as WebCredentials;
            var account = credentials == null ? null
                : Find(host, credentials.Domain == null ? credentials.User : credentials.User + "@" + credentials.Domain);

            if (account == null || account.Info.PasswordHash != Hash(credentials.Password))
            {
                throw ServiceRequestException.Unauthorized();
            }

            return account;
        }

        public static StoreAccount Create(string server, string address, string password, string displayName)
        {
            var dir = Path.Combine(ServerDir(server), address.ToLowerInvariant());
            Directory.CreateDirectory(dir);
            Write(Path.Combine(dir, "account.json"), new AccountInfo { PasswordHash = Hash(password), DisplayName = displayName ?? address });

            var account = Find(server, address);
            var root = account.AddFolder(null, "Top of Information Store", nameof(WellKnownFolderName.MsgFolderRoot));

            foreach (var name in WellKnownFolders)
            {
                account.AddFolder(root.Id, DisplayNames.TryGetValue(name, out var displayNameOf) ? displayNameOf : name, name);
            }

            return account;
        }

        public IEnumerable<StoreAccount> Accounts() => Directory.GetDirectories(ServerDir(Server))
            .Select(d => Find(Server, Path.GetFileName(d))).Where(a => a != null);

        public IEnumerable<StoreFolder> Folders() => Directory.GetDirectories(Dir)
            .Where(d => File.Exists(Path.Combine(d, "folder.json")))
            .Select(d => new StoreFolder { Id = Path.GetFileName(d), Dir = d, Info = Read<FolderInfo>(Path.Combine(d, "folder.json")) });

        public StoreFolder Folder(FolderId id) => Folders().FirstOrDefault(f => id.UniqueId != null
            ? f.Id == id.UniqueId
            : f.Info.WellKnownName == id.FolderName.ToString());

        public StoreFolder AddFolder(string parentId, string displayName, string wellKnownName)
        {
            // Folder and item ids here are the 32 hex digits of a new GUID, while Exchange ids are
            // long opaque strings.
            var id = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(Dir, id));
            Write(Path.Combine(Dir, id, "folder.json"), new FolderInfo
            {
                DisplayName = displayName, ParentId = parentId, WellKnownName = wellKnownName, FolderClass = "IPF.Note"
            });
            Log(new StoreEvent { Kind = nameof(EventType.Created), IsFolder = true, ItemId = id, FolderId = parentId });
            return Folder(id);
        }

        public StoreItem Item(string itemId) => Folders().Select(f => f.Item(itemId)).FirstOrDefault(i => i != null);

        public string AddItem(StoreFolder folder, MimeMessage message, bool read, bool draft)
        {
            var id = Guid.NewGuid().ToString("N");
            message.WriteTo(Path.Combine(folder.Dir, StoreItem.FileName(id, read, draft)));
            Log(new StoreEvent { Kind = nameof(EventType.Created), FolderId = folder.Id, ItemId = id });
            return id;
        }

        public string Deliver(MimeMessage message)
        {
            var inbox = Folder(WellKnownFolderName.Inbox);
            var id = AddItem(inbox, message, false, false);
            Log(new StoreEvent { Kind = nameof(EventType.NewMail), FolderId = inbox.Id, ItemId = id });
            return id;
        }

        public void DeleteItem(StoreItem item)
        {
            File.Delete(item.Path);
            Log(new StoreEvent { Kind = nameof(EventType.Deleted), FolderId = item.FolderId, ItemId = item.Id });
        }

        /// <summary>Moves an item to another folder, where it gets a new id (as on Exchange).</summary>
        public string MoveItem(StoreItem item, StoreFolder target)
        {
            var id = Guid.NewGuid().ToString("N");
            File.Move(item.Path, Path.Combine(target.Dir, StoreItem.FileName(id, item.IsRead, item.IsDraft)));
            Log(new StoreEvent { Kind = nameof(EventType.Moved), FolderId = target.Id, ItemId = id, OldFolderId = item.FolderId, OldItemId = item.Id });
            return id;
        }

        public void SetRead(StoreItem item, bool read)
        {
            File.Move(item.Path, Path.Combine(Path.GetDirectoryName(item.Path), StoreItem.FileName(item.Id, read, item.IsDraft)));
            Log(new StoreEvent { Kind = "ReadFlagChange", FolderId = item.FolderId, ItemId = item.Id, IsRead = read });
        }

        public List<StoreEvent> Events()
        {
            var path = Path.Combine(Dir, "events.log");
            return File.Exists(path)
                ? File.ReadAllLines(path).Where(l => l.Length > 0).Select(l => JsonSerializer.Deserialize<StoreEvent>(l)).ToList()
                : new List<StoreEvent>();
        }

        private void Log(StoreEvent storeEvent)
        {
            storeEvent.Seq = Events().Count + 1;
            storeEvent.Time = DateTime.UtcNow;
            File.AppendAllText(Path.Combine(Dir, "events.log"), JsonSerializer.Serialize(storeEvent) + "\n");
        }

        /// <summary>
        /// The net changes of a folder's items since a sync state, a page at a time. A state is the number of
        /// the last event seen, or "from:to:offset" while the changes between two events are paged.
        /// </summary>
        public (List<(string Id, ChangeType Type, bool IsRead)> Changes, string SyncState, bool More) SyncItems(string folderId, string syncState, int max)
        {
            var events = Events();
            var parts = (syncState ?? "0").Split(':');
            var from = long.Parse(parts[0]);
            var to = parts.Length > 1 ? long.Parse(parts[1]) : events.Count;
            var offset = parts.Length > 2 ? int.Parse(parts[2]) : 0;
            var changes = new OrderedDictionary<string, (ChangeType Type, bool IsRead)>();

            foreach (var e in events.Where(x => !x.IsFolder && x.Seq > from && x.Seq <= to))
            {
                if (e.Kind == nameof(EventType.Moved) && e.OldFolderId == folderId)
                {
                    Remove(changes, e.OldItemId);
                }

                if (e.FolderId != folderId)
                {
                    continue;
                }

                switch (e.Kind)
                {
                    case nameof(EventType.Created):
                    case nameof(EventType.Moved):
                        changes[e.ItemId] = (ChangeType.Create, false);
                        break;
                    case nameof(EventType.Deleted):
                        Remove(changes, e.ItemId);
                        break;
                    case "ReadFlagChange":
                        if (!changes.TryGetValue(e.ItemId, out var c) || c.Type == ChangeType.ReadFlagChange)
                        {
                            changes[e.ItemId] = (ChangeType.ReadFlagChange, e.IsRead);
                        }
                        break;
                }
            }

            var page = changes.Skip(offset).Take(max).Select(x => (x.Key, x.Value.Type, x.Value.IsRead)).ToList();
            var more = offset + max < changes.Count;
            // Exchange gives sync states as opaque strings, but this one is the plain text the
            // summary describes. For example, with a null state, 9 logged events, 5 net changes
            // and max 2, the first call returns changes 1 and 2, state 0:9:2 and More true. The
            // third call, at offset 4, returns change 5, state 9 and More false.
            return (page, more ? $"{from}:{to}:{offset + max}" : to.ToString(), more);
        }

        private static void Remove(OrderedDictionary<string, (ChangeType Type, bool IsRead)> changes, string itemId)
        {
            if (changes.TryGetValue(itemId, out var c) && c.Type == ChangeType.Create)
            {
                changes.Remove(itemId);
            }
            else
            {
                changes[itemId] = (ChangeType.Delete, false);
            }
        }
    }
}
