/*
 * Keeps one lazily created value per string key and builds each with the caller's factory the
 * first time its key is requested. It can also reset every stored value of the two SQLite cache
 * types. Both methods share one lock.
 */
using System;
using System.Collections.Generic;

namespace Obrabex.Mobile.Mail.Storage
{
    public class CacheFactory<T>
    {
        private readonly Dictionary<string, T> _cache = new();
        private readonly object _lock = new();

        public T GetFolderCache(string key, Func<T> factory)
        {
            lock (_lock)
            {
                // The factory runs inside the lock, so it is invoked at most once per key, and
                // other callers wait until it returns.
                if (!_cache.ContainsKey(key))
                {
                    _cache.Add(key, factory.Invoke());
                }

                return _cache[key];
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                foreach (var cache in _cache)
                {
                    switch (cache.Value)
                    {
                        case SQLiteMailboxCache mailCache:
                            mailCache.Reset();
                            break;
                        case SqLiteFolderCache folderCache:
                            folderCache.Reset();
                            break;
                    }
                }
            }
        }
    }
}
