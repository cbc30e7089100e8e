/*
 * Stores package keys in a database reached through KeyContext, and encrypts each key with the
 * device crypto before saving it. Every operation opens a new context inside a lock held by the
 * instance, so calls on one instance run one at a time. Reads return only entries that have not
 * expired, and they decrypt the stored key. Failures are logged and rethrown as StorageException.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Storage.keys;
using Obrabex.Mobile.Mail.Storage.models;

namespace Obrabex.Mobile.Mail.Storage
{
    public class SQLKeyStorage : IKeyStorage
    {
        /// <summary>
        /// When the output folder equals this value, GetContext passes it to KeyContext unchanged
        /// instead of building a file path, and creates no directory.
        /// </summary>
        private const string MemoryStorage = "memory;mode=memory;cache=shared";

        private readonly string _outputFolder;
        private readonly ILogger _logger;
        private readonly IDeviceCrypto _deviceCrypto;
        /// <summary>
        /// Guards every database operation of this instance; separate instances do not share it.
        /// </summary>
        private readonly object _lock = new object();

        /// <summary>
        /// Cache for ESI
        /// package keys.
        /// </summary>
        public SQLKeyStorage(string outputFolder, IDeviceCrypto deviceCrypto, ILogger logger)
        {
            _outputFolder = outputFolder;
            _deviceCrypto = deviceCrypto;
            _logger = logger;
        }

        #region IKeyStorage

        public void AddPackageKey(CachedPackageKey keyInfo)
        {
            try
            {
                lock (_lock)
                {
                    using var context = GetContext();
                    // Entries are looked up by PackageId, and only the first match is used.
                    var existingKey = context.PackageKeys.FirstOrDefault(x => x.PackageId == keyInfo.PackageId);

                    // For an existing entry only the expiry changes; the stored key, display name
                    // and access data stay as first written.
                    if (existingKey is not null)
                    {
                        existingKey.ValidUntil = keyInfo.ValidUntilUtc;
                    }
                    else
                    {
                        var key = new PackageKey
                        {
                            PackageId = keyInfo.PackageId,
                            ValidUntil = keyInfo.ValidUntilUtc,
                            ClassifiationDisplayName = keyInfo.ClassificationDisplayName,
                            ESIKeyEncryptedBase64 = Convert.ToBase64String(_deviceCrypto.Encrypt(keyInfo.Key)),
                            Data = keyInfo.AccessInfo,
                        };
                        context.PackageKeys.Add(key);
                    }

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(EventIds.FailedStoringPackageKey, ex, "Failed to save ESI package key to storage");
                // Any failure, including one from encryption, reaches callers as StorageException
                // with the original as the inner exception.
                throw new StorageException("Failed to write key to storage", ex);
            }
        }

        /// <summary>
        /// The work runs synchronously under the lock, so the returned task has already completed.
        /// </summary>
        public Task<CachedPackageKey?> GetPackageKey(string packageId)
        {
            try
            {
                lock (_lock)
                {
                    using var context = GetContext();
                    // Expired entries are filtered out but not deleted, so both an unknown id and
                    // an expired one yield null. ValidUntil is compared with UTC time, which
                    // matches the ValidUntilUtc value AddPackageKey writes.
                    var key = context.PackageKeys.FirstOrDefault(k => k.PackageId == packageId && k.ValidUntil >= DateTime.UtcNow);
                    
                    if (key is null)
                    {
                        return Task.FromResult((CachedPackageKey?)null);
                    }

                    return Task.FromResult((CachedPackageKey?)DecryptDBOModel(key));
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(EventIds.FailedToGetPackageKey, ex, "Failed to save ESI package key to storage");
                throw new StorageException("Failed to write key to storage", ex);
            }
        }

        public void DeletePackageKey(string packageId)
        {
            try
            {
                lock (_lock)
                {
                    using var context = GetContext();
                    // Deleting an unknown id is not an error, and SaveChanges then has nothing to
                    // write.
                    var key = context.PackageKeys.FirstOrDefault(k => k.PackageId == packageId);

                    if (key is not null)
                    {
                        context.PackageKeys.Remove(key);
                    };

                    context.SaveChanges();
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(EventIds.FailedToDeletePackageKey, ex, "Failed to delete ESI package key from storage");
                throw new StorageException("Failed to delete key from storage", ex);
            }
        }

        #endregion IKeyStorage

        #region Private Methods

        /// <summary>
        /// Each call returns a new context that the caller must dispose. EnsureCreated runs every
        /// time, so the schema exists before the first query.
        /// </summary>
        private KeyContext GetContext()
        {
            var path = _outputFolder;
            if (path != MemoryStorage)
            {
                if (!Directory.Exists(_outputFolder))
                {
                    Directory.CreateDirectory(_outputFolder);
                }

                // For example, the output folder "/data/app" gives "/data/app/keys.db".
                path = Path.Combine(_outputFolder, "keys.db");
            }

            var context = new KeyContext(path);
            context.Database.EnsureCreated();

            return context;
        }

        /// <summary>
        /// Bad Base64 or a decryption failure propagates to the catch block in GetPackageKey.
        /// </summary>
        private CachedPackageKey DecryptDBOModel(PackageKey model)
        {
            return new CachedPackageKey(model.PackageId,
                                        model.ClassifiationDisplayName,
                                        _deviceCrypto.Decrypt(Convert.FromBase64String(model.ESIKeyEncryptedBase64)), 
                                        model.ValidUntil,
                                        model.Data);
        }

        #endregion Private Methods
    }
}
