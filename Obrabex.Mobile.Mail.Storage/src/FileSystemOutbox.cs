/*
 * Stores outgoing mail on disk in one folder per message, named by the message id under the outbox
 * root. Each folder holds a JSON "content" file, where every byte array is encrypted with the
 * device crypto as base64. It also holds one file per attachment, named from the sanitised
 * attachment id. A static Mutex serialises saving, updating, listing, removing and error clearing.
 * ChangeHandler is told of saves and deletions. When reading, AttachmentConverter points each
 * attachment at its file, so the attachment bytes are loaded only on request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Mail.Common.Contracts;
using Obrabex.Mobile.Mail.Common.Messaging;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Mail.Storage
{
    internal class FileSystemOutbox : IOutbox
    {
        /// <summary>
        /// The Mutex is static, so every instance, whatever its path, waits on the same lock. A
        /// Mutex must be released by the thread that acquired it, so the methods block on Write
        /// instead of awaiting it.
        /// </summary>
        private static readonly Mutex s_lock = new Mutex();

        private readonly string _path;
        private readonly ILogger _logger;
        private readonly IDeviceCrypto _crypto;

        private static readonly EventCode s_cacheEvents = EventCode.CacheFailedEvent;
        private const string CONTENT_NAME = "content";

        public FileSystemOutbox(string path, IDeviceCrypto crypto, ILogger logger)
        {
            _path = path;
            _logger = logger;
            _crypto = crypto;
        }

        /// <summary>
        /// Any failure, including one inside Write, is logged and rethrown wrapped in
        /// StorageException. The change event fires only after the files are written.
        /// </summary>
        public async Task Save(ISentMailMessage message)
        {
            try
            {
                s_lock.WaitOne();
                Task.Run(() => Write(message)).GetAwaiter().GetResult();
                ChangeHandler?.Invoke(new MailboxEvent(message.Content));
            }
            catch (Exception e)
            {
                _logger.LogWarning(s_cacheEvents, e, "Failed to save message to outbox");
                throw new StorageException("Unable to save message to outbox", e);
            }
            finally
            {
                s_lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Rewrites the files like Save does, but raises no event and lets exceptions pass through
        /// unwrapped.
        /// </summary>
        public Task Update(ISentMailMessage message)
        {
            s_lock.WaitOne();
            try
            {
                Task.Run(() => Write(message)).GetAwaiter().GetResult();
            }
            finally
            {
                s_lock.ReleaseMutex();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Creates the folder if it is missing and overwrites the content and attachment files.
        /// Each attachment path comes from ConstructAttachmentPath with the same folder and id that
        /// AttachmentConverter uses when reading, so the two paths match.
        /// </summary>
        private async Task Write(ISentMailMessage message)
        {
            var messageFolder = GetMessagePath(message.Content.Id);

            Directory.CreateDirectory(messageFolder);

            var content = JsonConvert.SerializeObject(
                message,
                new JsonConverter[]
                {
                    new BinaryConverter(_crypto)
                });

            File.WriteAllText(Path.Combine(messageFolder, CONTENT_NAME), content);

            foreach (var attachment in message.Content.Attachments)
            {
                var attachmentPath = ConstructAttachmentPath(messageFolder, attachment.Id);
                File.WriteAllBytes(attachmentPath, await attachment.GetContentAsync());
            }
        }

        /// <summary>
        /// As an iterator, this body runs only when the sequence is enumerated. The mutex is held
        /// from the first MoveNext until enumeration ends or the enumerator is disposed. Folders
        /// come back in order of last access, oldest first. A folder without a content file yields
        /// null, and a missing root yields nothing.
        /// </summary>
        public IEnumerable<ISentMailMessage> GetAll()
        {
            try
            {
                s_lock.WaitOne();
                if (Directory.Exists(_path))
                {
                    foreach (var folder in new DirectoryInfo(_path).GetDirectories().OrderBy(x => x.LastAccessTimeUtc))
                        yield return ReadMessage(folder.FullName);
                }
            }
            finally
            {
                s_lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Messages that are being sent or are incomplete are refused before the lock is taken. A
        /// missing folder is not an error and raises no event, and a failed delete is logged and
        /// rethrown unchanged.
        /// </summary>
        public void Remove(ISentMailMessage message)
        {
            if (message.IsCurrentlyActioning)
            {
                throw new InvalidOperationException("This email is currently being sent");
            }

            if (message.IsIncomplete)
            {
                throw new InvalidOperationException("Deleting this email may put it in a currupted state");
            }

            try
            {
                s_lock.WaitOne();

                var path = GetMessagePath(message.Content.Id);

                if (Directory.Exists(path))
                {
                    try
                    {
                        Directory.Delete(path, true);
                        ChangeHandler?.Invoke(new MailboxEvent(message.Content, FolderChangeEventType.PermanentlyDeleted));
                    }
                    catch (Exception e)
                    {
                        _logger.LogWarning(s_cacheEvents, e, "Failed to delete message from outbox");
                        throw;
                    }
                }
            }
            finally
            {
                s_lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reads the message without holding the mutex, then hands it to Remove, which checks its
        /// state and takes the lock. A missing folder or content file does nothing.
        /// </summary>
        public void Remove(string messageId)
        {
            var path = GetMessagePath(messageId);

            if (!Directory.Exists(path))
                return;

            var message = ReadMessage(path);
            if (message == null)
                return;

            Remove(message);
        }

        private string GetMessagePath(string messageId) => Path.Combine(_path, messageId);

        /// <summary>
        /// Returns null when the folder has no content file. HasError is read from the wrapper and
        /// copied onto Content, so the message itself carries it. Read and parse failures are
        /// logged and rethrown.
        /// </summary>
        private SentMailMessage? ReadMessage(string folder)
        {
            try
            {
                var messageFile = Path.Combine(folder, CONTENT_NAME);
                if (!File.Exists(messageFile))
                {
                    return null;
                }

                var message = JsonConvert.DeserializeObject<SentMailMessage>(File.ReadAllText(messageFile), new JsonConverter[]
                {
                    new MessageConverter(folder, ConstructAttachmentPath),
                    new AttachmentConverter(folder, ConstructAttachmentPath),
                    new BinaryConverter(_crypto)
                });
                message!.Content.HasError = message.HasError;

                return message;
            }
            catch (Exception e)
            {
                _logger.LogWarning(s_cacheEvents, e, "Failed getting message from outbox cache");
                throw;
            }
        }

        /// <summary>
        /// Resets the attempt count to 0 and rewrites the message under the lock. An unknown id is
        /// ignored.
        /// </summary>
        public async Task ClearErrorStatus(string messageId)
        {
            var messageFolder = Path.Combine(_path, messageId);
            s_lock.WaitOne();
            try
            {
                if (!Directory.Exists(messageFolder))
                {
                    return;
                }

                var sentMessage = ReadMessage(messageFolder);
                sentMessage!.Attempt = 0;
                Task.Run(() => Write(sentMessage)).GetAwaiter().GetResult();
            }
            finally
            {
                s_lock.ReleaseMutex();
            }
        }

        /// <summary>
        /// Gets a message from cache
        /// </summary>
        /// <param name="messageId">The message id to get, this does not need an extension</param>
        /// <returns>The cached message or null if it does not exist</returns>
        public ISentMailMessage? Get(string messageId) => ReadMessage(Path.Combine(_path, messageId));

        public Action<MailboxEvent>? ChangeHandler { get; set; }

        /// <summary>
        /// Makes the id file-name safe, then keeps at most its last 255 characters. A 300-character
        /// name keeps the characters from index 45 onward, and a 100-character name gives Max(0,
        /// -155) = 0 and is kept whole.
        /// </summary>
        private string ConstructAttachmentPath(string folder, string name)
        {
            var sanitisedFileName = name.ToSafeFileName();
            // Kept whole up to the longest file name, so ids that end alike still name different files.
            sanitisedFileName = sanitisedFileName.Substring(Math.Max(0, sanitisedFileName.Length - 255));
            return Path.Combine(folder, sanitisedFileName);
        }
    }

    /// <summary>
    /// Handles every byte array in the outbox JSON. Writing encrypts the bytes and stores them as a
    /// base64 string, and reading decodes the base64 and decrypts. A token that isn't a string,
    /// such as JSON null, reads as null.
    /// </summary>
    internal class BinaryConverter : JsonConverter<byte[]>
    {
        private readonly IDeviceCrypto _crypto;

        public BinaryConverter(IDeviceCrypto crypto)
        {
            _crypto = crypto;
        }

        /// <inheritdoc cref="JsonConverter.ReadJson(JsonReader, Type, object, bool, JsonSerializer)" />
        public override byte[]? ReadJson(JsonReader reader, Type objectType, byte[]? existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            return (reader.Value as string) is {} blob
                ? _crypto.Decrypt(Convert.FromBase64String(blob))
                : null;
        }

        /// <inheritdoc cref="JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)" />
        public override void WriteJson(JsonWriter writer, byte[] value, JsonSerializer serializer)
        {
            var blob = Convert.ToBase64String(_crypto.Encrypt(value));
            writer.WriteValue(blob);
        }
    }

    /// <summary>
    /// Reads each attachment as a CachedAttachment with a fresh serializer, then sets DataPath to
    /// the file that Write saved for that attachment id.
    /// </summary>
    internal class AttachmentConverter : JsonConverter<IMailAttachment>
    {
        private readonly string _path;
        private readonly Func<string, string, string> _toFolderPath;

        public AttachmentConverter(string path, Func<string, string, string> toFolderNameFunc)
        {
            _path = path;
            _toFolderPath = toFolderNameFunc;
        }

        public override IMailAttachment ReadJson(JsonReader reader, Type objectType, IMailAttachment existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var serializerInstance = new JsonSerializer();
            var attachment = serializerInstance.Deserialize<CachedAttachment>(reader);
            attachment!.DataPath = _toFolderPath(_path, attachment.Id);
            return attachment;
        }

        /// <inheritdoc cref="JsonConverter.WriteJson(JsonWriter, object, JsonSerializer)" />
        public override void WriteJson(JsonWriter writer, IMailAttachment value, JsonSerializer serializer)
        {
            throw new NotImplementedException();
        }
    }
}
