/*
 * Provides mail encryption on top of the base service's connections, cached session and token
 * cache. Classifications and the data-exchange mechanism (DEM) policy come from the cached session
 * after a sync. Outgoing mail is turned into a `.switch` container in temporary storage plus a new
 * message. The key and encoded details it returns feed a later `RegisterMessage` call. Incoming
 * `.switch` attachments are opened by asking the server for access. The returned key is cached
 * through `_keyStorageProvider`, read back when the server cannot be reached, and deleted on some
 * access denials. Connection failures become `ConnectionException` and invalid tokens become
 * `TokenExpiredException`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.ServiceModel;
using System.Text;
using System.Threading.Tasks;
using Obrabex.Common.Crypto;
using Obrabex.Mobile.Common;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Obrabex.Mobile.Common.Models;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.ClientServer.CSLib.Extensions;
using Obrabex.Sdx.Container;
using Newtonsoft.Json;
using ActiveDEMElement = Obrabex.Sdx.ClientServer.CommonData.ClientPolicies.ActiveDEMElement;
using MediaId = Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaId;

namespace Obrabex.Mobile.ESI
{
    /// <summary>
    /// Implements `IMailEncryptionService`; sync, connection creation, session storage and logging
    /// come from `EsiBaseService`.
    /// </summary>
    public class EsiEncryptionServices : EsiBaseService, IMailEncryptionService
    {
        /// <summary>
        /// One static client shared by every instance, used only by `DownloadPackage`, so repeated
        /// downloads reuse one `HttpClient`.
        /// </summary>
        private static readonly HttpClient s_http = new HttpClient();

        /// <summary>
        /// Source of the package key cache; `GetKeyStorage` is called again for each cache read,
        /// write or delete.
        /// </summary>
        private readonly IKeyStorageProvider _keyStorageProvider;

        /// <summary>
        /// The token service is cast to `ITokenCache` for the base class, so an instance that does
        /// not implement that interface throws `InvalidCastException` here.
        /// </summary>
        public EsiEncryptionServices(
            IDeviceStorage deviceStorage,
            ICredentialStore credentialStore,
            IDeviceSettings deviceSettings,
            IEsiTokenService tokenService,
            ILogger logger,
            IKeyStorageProvider keyStorageProvider) : base(deviceStorage, credentialStore, deviceSettings, (ITokenCache)tokenService, logger)
        {
            _keyStorageProvider = keyStorageProvider;
        }

        /// <summary>
        /// Interface entry point that forwards the force flag to the inherited `Synchronize`.
        /// </summary>
        Task IMailEncryptionService.Synchronize(bool force) => Synchronize(force);

        public async Task<DateTime?> GetLastSyncTime()
        {
            // Yields null when no session has been cached yet, so callers must handle a missing
            // sync time.
            return (await SessionInfo.GetCached(DeviceStorage, Logger))?.LastSyncUtc;
        }

        /// <summary>
        /// Syncs first, through `getClassificationPolicy`, then maps every label with none filtered
        /// out; whether a label is shown on mobile is passed as a flag. For example, if
        /// `DefaultEmailLabelId` is "L2", only the "L2" label gets true as its default-email flag.
        /// </summary>
        public async Task<Classification[]> GetClassifications()
        {
            var policy = await getClassificationPolicy();

            return policy.Labels
                .Select(x => new Classification(x.Id, x.Name, shouldUseClassification(x), x.ClassificationScore, x.Id == policy.DefaultEmailLabelId, x.Id == policy.DefaultReplyLabelId))
                .ToArray();
        }

        /// <summary>
        /// Opens a connection per call and disposes it once the notes are materialised by
        /// `ToArray`, so no lazy query outlives the connection.
        /// </summary>
        public async Task<PolicyNoteInfo[]> GetPolicyNotes(string mediaId, string[] requiredIds)
        {
            try
            {
                using (var conn = await CreateConnection())
                {
                    // Each note's text goes through `PolicyNoteParser` with device storage, and
                    // `IsQuestion` is true only when the server note carries a question.
                    return conn.GetPolicyNotes(new MediaId(mediaId), requiredIds)
                        .Select(x => new PolicyNoteInfo(x.Id, x.OrdinalId?.ToString(), PolicyNoteParser.Parse(x.Id, x.Text, DeviceStorage), x.IsOptional, x.IsAccepted)
                        {
                            IdWithoutCookie = x.GetIdWithoutCookie(),
                            IsQuestion = x.Question != null,
                            Question = x.Question,
                            ValidationHint = x.ValidationHint,
                            UseSystemPasswordChar = x.UseSystemPasswordChar,
                            AcceptText = x.AcceptText,
                            DenyText = x.DenyText,
                            GetAcceptString = x.GetAcceptString,
                            IsAnswerAcceptable = x.IsAnswerAcceptable
                        })
                        .ToArray();
                }
            }
            catch (TokenExpiredException)
            {
                // Listed ahead of the general catch so an expired token reaches the caller
                // unchanged instead of becoming a `PolicyNoteException`.
                throw;
            }
            catch (AuthenticationException ex)
            {
                // Only an authentication failure whose inner `ConnectionPointException` reports
                // `TokenInvalid` is turned into a token expiry; any other authentication failure
                // is rethrown as is.
                if (ex.InnerException is ConnectionPointException innerEx
                    && innerEx.CPFaultCode == CPFaultCode.Authentication
                    && innerEx.CPFaultSubCode == CPFaultSubCode.TokenInvalid)
                    throw new TokenExpiredException(innerEx.Message, ex);
                throw;
            }
            catch (EndpointNotFoundException ex)
            {
                throw new ConnectionException("Could not contact ESI.", ex);
            }
            catch (TimeoutException ex)
            {
                throw new ConnectionException("Could not contact ESI.", ex);
            }
            catch (Exception ex)
            {
                // Every failure not matched above, including fault exceptions from the server, is
                // wrapped as a `PolicyNoteException` with the original as inner exception.
                throw new PolicyNoteException("Could not retrieve the policy notes", ex);
            }
        }

        public async Task<IMailMessage> DecryptMessage(IMailMessage sourceMessage, string[] acceptedPolicyNotes = null)
        {
            Logger.DecrypingMessage(sourceMessage.Id);
            // Declared outside the try so the catch blocks can report it. It stays null if the
            // failure happens before the header is read, hence the `mediaId?.ToString()` calls
            // below.
            MediaId mediaId = null;

            try
            {
                // Takes the first attachment whose file name ends in `.switch`, in any letter
                // case; any further `.switch` attachments are ignored.
                var attachment = sourceMessage.Attachments.FirstOrDefault(x => x.Filename.EndsWith(".switch", StringComparison.OrdinalIgnoreCase));
                if (attachment is null)
                {
                    Logger.DecryptionNoSwitchPackage();
                    // Passed straight through by the `DecryptMessageException` catch below rather
                    // than being wrapped as an access failure.
                    throw new DecryptMessageException(null, "No encrypted attachment found");
                }


                Logger.FoundEncryptedPackage(attachment.Filename);
                // The whole attachment is loaded into memory to read its header.
                var content = await attachment.GetContentAsync();

                using (MemoryStream attachmentStream = new MemoryStream(content))
                {
                    var container = ContainerFactory.Create();
                    // Only the header is read, which is enough to get the media id used for the
                    // access request.
                    container.Read(attachmentStream, ContainerReadOptions.HeaderOnly);
                    mediaId = container.ReadMediaId();

                    var request = new MediaAccessRequest
                    {
                        AcceptedPolicyIds = acceptedPolicyNotes,
                        MediaId = mediaId
                    };

                    Logger.LogDebug(LogEventCodes.DecryptingPackage, "Accessing Package. Id:[{0}]", mediaId.ToString());
                    // May return key data from the local cache instead of the server when the
                    // server cannot be contacted.
                    var accessInfo = await accessPackage(request);

                    // The accessor pairs the original attachment with the returned access info;
                    // `ReadMessage` is then given this service instance.
                    var message = new DecryptedMailMessage(new ContainerAccessor(attachment, accessInfo), sourceMessage);
                    await message.ReadMessage(this);

                    return message;
                }
            }
            catch (TokenExpiredException)
            {
                throw;
            }
            catch (AuthenticationException ex)
            {
                if (ex.InnerException is ConnectionPointException innerEx
                    && innerEx.CPFaultCode == CPFaultCode.Authentication
                    && innerEx.CPFaultSubCode == CPFaultSubCode.TokenInvalid)
                    throw new TokenExpiredException(innerEx.Message, ex);
                throw;
            }
            catch (DecryptMessageException)
            {
                // Keeps the no-attachment error distinct from the generic access failure produced
                // by the final catch.
                throw;
            }
            catch (AccessDeniedException ade)
            {
                // Subcodes are mapped in order: authentication required, then policy notes needed,
                // then a wrong answer to a question note. The caller can retry with
                // `acceptedPolicyNotes` filled from the server's required list.
                if (ade.CPFaultSubCode == CPFaultSubCode.AuthenticationRequired)
                {
                    throw new AuthenticationException("Authentication is required to access this package.", ade);
                }
                else if (ade.CPFaultSubCode == CPFaultSubCode.PolicyNoteMustBeAccepted)
                {
                    throw new PolicyNotesRequiredException(mediaId?.ToString(), "Policy notes must be accepted", ade.RequiredPolicyNotes, ade);
                }
                else if (ade.CPFaultSubCode == CPFaultSubCode.PolicyNoteInvalidAnswer)
                {
                    throw new PolicyNotesRequiredException(mediaId?.ToString(), "Invalid answer given to the question", ade.RequiredPolicyNotes, ade) { InvalidAnswer = true };
                }
                else if (new [] { CPFaultSubCode.InappropriateMediaState, CPFaultSubCode.RecipientNotAllowed, CPFaultSubCode.Expired, CPFaultSubCode.NotYetValid, CPFaultSubCode.InsufficientPermissions, CPFaultSubCode.InsufficientPrivileges }.Contains(ade.CPFaultSubCode))
                {
                    // For these denials the cached key is removed, so the offline fallback in
                    // `handleExceptionOnPackageRequest` can no longer open the package. Execution
                    // then falls through to the `AccessPackageException` below.
                    deleteKeyFromCache(mediaId?.ToString());
                }

                // The boolean is true only for `RecipientNotAllowed`; every other subcode reaching
                // this line, including the ones that deleted the key, reports false.
                throw new AccessPackageException(mediaId?.ToString(), ade.CPFaultSubCode == CPFaultSubCode.RecipientNotAllowed, ade.Message, ade);
            }
            catch (EndpointNotFoundException ex)
            {
                throw new ConnectionException("Could not contact ESI.", ex);
            }
            catch (TimeoutException ex)
            {
                throw new ConnectionException("Could not contact ESI.", ex);
            }
            catch (Exception ex)
            {
                // Reached for failures such as a `WebException` that the cache fallback could not
                // recover from; the media id here is null if the header was never read.
                throw new AccessPackageException(mediaId?.ToString(), false, "Failed to access secure message.", ex);
            }
        }

        public async Task<ISentMailMessage> PrepareMessage(IMailMessage sourceMessage, string classificationId)
        {
            Logger.PreparingMessage(classificationId);
            // Syncs so the session, DEM and classification policies read below are current.
            await Synchronize();
            SessionInfo currentSession = await SessionInfo.GetCached(DeviceStorage, Logger);
            // `currentSession` is dereferenced without a null check, so a successful sync is
            // assumed to have cached a session.
            var demPolicy = currentSession.Policies.FindAndDecode<DEMPolicy>();
            var container = sourceMessage.ToContainer(new MobileInfoProvider(), true);

            var classificationPolicy = await getClassificationPolicy();
            // A null `classificationId` falls back to the policy's default label, and a missing
            // policy leaves the id null.
            var chosenClassificationId = classificationId ?? classificationPolicy?.DefaultLabelId;
            var demElement = getActiveDemElement(sourceMessage, demPolicy, chosenClassificationId);


            // A plaintext mechanism ends preparation here: the source message is returned with
            // `SendType.Plaintext`, and no container or key is created.
            var isPlaintextEmail = demElement.Mechanism.IsPlaintext;
            if (isPlaintextEmail)
            {
                Logger.FailedToFindDem();
                return new SentMailMessage(sourceMessage, SendType.Plaintext);
            }


            // Awaits every attachment's content before the container is written; the returned data
            // is not kept in this loop.
            foreach (var sourceAttachment in sourceMessage.Attachments)
            {
                await sourceAttachment.GetContentAsync();
            }

            // A fresh key is generated per message for the mechanism's algorithm. It is disposed
            // when this block ends, so `GetKeyData` must copy it into the result before returning.
            using (var keyInfo = new PackedKeyInfo("", EncryptionKeyHelper.GeneratePackedKey(demElement.Mechanism.GetEncryptionAlgorithm())))
            {
                // A new random `MediaGuid` per message. The server name comes from the DEM policy,
                // or from the session-token credentials when the policy has none.
                var demInfo = new MediaId
                {
                    MediaGuid = Guid.NewGuid(),
                    ServerName = demPolicy.ServerName ?? (await CredentialStore.GetCredentials(CredentialType.SessionToken)).Server,
                    OrganizationId = currentSession.AccountInfo.OrganizationId
                };
                container.SDXParameters = demInfo.ToSDXParameters();

                var mediaProperties = getMediaProperties(sourceMessage, chosenClassificationId, currentSession);
                container.AddOfflineInfo(currentSession.AccountInfo, demElement.Mechanism, demInfo, mediaProperties, keyInfo.Key);
                // The container writes with the unpacked form of the same key that was put into
                // the offline info.
                container.KeyRetrieval = new KeyManager(EncryptionKeyHelper.UnpackKey(keyInfo.Key));
                container.MediaLabel = currentSession.AccountInfo.GetMediaLabel();

                // Temporary storage is keyed by the media GUID. The same key is read back by
                // `getMediaContents` and `DemTextBuilder`, and referenced by the outgoing
                // attachment.
                var containerId = new StorageKey(StorageType.Temporary, demInfo.MediaGuid.ToString());

                using (var outFs = DeviceStorage.Open(containerId, StorageOpenFlags.Write))
                {
                    // Header-only write; its stored length becomes `MediaSize`, and its bytes are
                    // hashed in `getMediaContents`.
                    container.Write(null, outFs, ContainerWriteOptions.HeaderOnly);
                }

                var mediaContents = getMediaContents(container, demElement.Mechanism, containerId);

                var demTextParams = demPolicy.GetDEMText(demElement.Mechanism, chosenClassificationId);

                // Builds the replacement plain text and HTML bodies and may supply extra Bcc
                // addresses.
                var demTextData = new DemTextBuilder(DeviceStorage).GetDemText(containerId, demInfo, demTextParams, currentSession.AccountInfo, mediaProperties, mediaContents);

                // The outgoing mail gets a new id. Its Bcc is the source Bcc (empty if null)
                // followed by the DEM text's extra addresses. It has a single `.switch` attachment
                // named from the media label and backed by temporary storage.
                var mailMsg = new MailMessage
                {
                    Id = Guid.NewGuid().ToString("N"),
                    TimeUtc = DateTime.UtcNow,
                    Sender = sourceMessage.Sender,
                    To = sourceMessage.To,
                    Cc = sourceMessage.Cc,
                    Bcc = sourceMessage.Bcc.EmptyIfNull().Concat(demTextData.GetAdditionalBcc().Select(r => new MailRecipient(r))).ToArray(),
                    Subject = sourceMessage.Subject,
                    MessageBody = new MessageBody(demTextData.PlainTextMessage, demTextData.HtmlMessage),
                    Read = true,
                    MessageType = MessageType.Package,
                    Attachments = { new StorageAttachment($"Email-{container.MediaLabel}.switch", 0, DeviceStorage, containerId, false) }
                };

                var result = new SentMailMessage(mailMsg);
                result.Recipients = sourceMessage.GetAllRecipients();
                // Carries everything `RegisterMessage` needs later: the raw key and the encoded
                // mechanism, media id, contents and properties.
                result.RegistrationInfo = new RegistrationInfo
                {
                    Key = keyInfo.GetKeyData(),
                    EncodedPackageInfo = new PackagedRegistrationInfo(demElement.Mechanism, demInfo, mediaContents, mediaProperties).ToEncoded()
                };

                return result;
            }
        }

        public async Task RegisterMessage(RegistrationInfo registrationInfo, IEnumerable<MailRecipient> recipients)
        {
            try
            {
                // Decodes the package details produced by `PrepareMessage`; recipients are not
                // part of them yet.
                var info = PackagedRegistrationInfo.FromEncoded(registrationInfo.EncodedPackageInfo);
                Logger.RegisterPackage(info.MediaId.ToString());

                // Replaces the recipient list, which `getMediaProperties` left null, with the
                // supplied recipients' addresses and display names.
                info.Properties.RecipientList = recipients
                    .Select(x => new RecipientInfo(x.Address, x.DisplayName))
                    .ToArray();

                // Both the key secret and the connection are disposed right after `Register`
                // returns.
                using (var key = Secret.FromByteArray(registrationInfo.Key, SecretProtection.None))
                using (var conn = await CreateConnection())
                {
                    conn.Register(info.Dem.Type, info.MediaId, info.Properties, new SecretSerializerProtected(key), info.Contents);
                }
            }
            catch (ConnectionPointException cpe) when (cpe.CPFaultSubCode == CPFaultSubCode.AlreadyExists)
            {
                // This is acceptable, just let it continue
            }
            catch (TokenExpiredException)
            {
                // Rethrown before the general catch so token expiry is not logged and wrapped as a
                // registration failure.
                throw;
            }
            catch (Exception ex)
            {
                Logger.RegisterPackageFailed(ex);
                // Only `EndpointNotFoundException` and `WebException` count as connection failures
                // here. A `TimeoutException` becomes a `RegisterPackageException`, unlike in the
                // decrypt and policy-note paths.
                if (ex is EndpointNotFoundException || ex is WebException)
                {
                    throw new ConnectionException("Unable to register message, Failed to connect to ESI server", ex);
                }
                throw new RegisterPackageException("Unable to register message", ex);
            }
        }

        public async Task<Stream> DownloadPackage(string url)
        {
            try
            {
                Logger.LogDebug(LogEventCodes.DownloadPackage, "Downloading package from reader url:[{0}]", url);

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, new Uri(url));
                // Asks for binary content first; the response is still rejected below unless its
                // media type is one of the two octet-stream types.
                request.Headers.Add("Accept", "application/octet-stream, application/xhtml+xml, application/xml;q=0.9, */*;q=0.8");

                var response = await s_http.SendAsync(request);
                if (response.IsSuccessStatusCode)
                {
                    string contentType = response.Content.Headers.ContentType.MediaType;
                    // Media type is compared case-insensitively. For example,
                    // "Application/Octet-Stream" is accepted, while "text/html" triggers the
                    // exception that follows.
                    if (contentType.Equals("application/octet-stream", StringComparison.InvariantCultureIgnoreCase)
                        || contentType.Equals("binary/octet-stream", StringComparison.InvariantCultureIgnoreCase))   // Workaround for older reader versions
                    {
                        return await response.Content.ReadAsStreamAsync();
                    }
                    throw new DownloadMessageException("Failed to download package from reader invalid contentType:" + contentType);
                }

                throw new DownloadMessageException("Failed to download package from reader. StatusCode: " + response.StatusCode.ToString());
            }
            catch (Exception ex)
            {
                // Also wraps the `DownloadMessageException`s thrown above, so their specific
                // message arrives as the inner exception.
                throw new DownloadMessageException("Failed to download package from reader", ex);
            }
        }

        public bool IsLftMessage(IMailMessage message)
        {
            if (message.MessageBody == null)
            {
                return false;
            }

            Uri link = null;
            // HTML takes precedence; plain text is searched only when HTML is null or empty. For
            // example, an empty HTML body with a cloud link in the plain text returns true.
            if (!string.IsNullOrEmpty(message.MessageBody.Html))
            {
                link = WebAccessLinkHelper.FindCloudLink(message.MessageBody.Html, true);
            }
            else if (!string.IsNullOrEmpty(message.MessageBody.PlainText))
            {
                link = WebAccessLinkHelper.FindCloudLink(message.MessageBody.PlainText, false);
            }

            return link != null;
        }

        private async Task<MediaAccessInfo> accessPackage(MediaAccessRequest request)
        {
            try
            {
                using (var conn = await CreateConnection())
                {
                    // The `using` disposes the connection after this call, whether or not the key
                    // gets cached.
                    var accessInfo = conn.AccessMediaEx(request);
                    // Need to write the key to the cache here to handle long running call i.e. attestation.
                    if (accessInfo.CacheUntilUtc is not null)
                    {
                        // A cache write failure is only logged inside `writeKeyToCache`, so the
                        // access result is returned either way.
                        writeKeyToCache(accessInfo);
                    }
                    return accessInfo;
                }
            }
            catch (TokenExpiredException tee)
            {
                // Expired tokens and access denials are logged and rethrown without trying the
                // cache, so a denial is never bypassed with a cached key.
                Logger.LogWarning(CommonLoggingEventCodes.FailedToDecryptPackage, tee, "Token has expired, authentication is required. PackageId:[{0}]", request.MediaId);
                throw;
            }
            catch (AccessDeniedException ade)
            {
                Logger.LogWarning(CommonLoggingEventCodes.FailedToDecryptPackage, ade, "Unable to access package. PackageId:[{0}]", request.MediaId);
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogWarning(CommonLoggingEventCodes.FailedToDecryptPackage, ex, "Unable to access package. PackageId:[{0}]", request.MediaId);
                // `EndpointNotFoundException` derives from `CommunicationException`, so an
                // unreachable endpoint also takes the cache path; all other exceptions are
                // rethrown.
                if (ex is WebException || ex is CommunicationException || ex is TimeoutException)
                {
                    return await handleExceptionOnPackageRequest(ex, request);
                }

                throw;
            }
        }

        /// <summary>
        /// Called if ESI cannot be contacted, this will return the key if it has already been cached
        /// </summary>
        /// <param name="ex">The exception thrown when trying to contact ESI</param>
        /// <param name="request">The request we tried to send to ESI</param>
        /// <returns>The access info for the package.</returns>
        private async Task<MediaAccessInfo> handleExceptionOnPackageRequest(Exception ex, MediaAccessRequest request)
        {
            Logger.LogWarning(CommonLoggingEventCodes.FailedContactingESI, ex, "Failed to connect to ESI. Attempting to use cached key. PackageId:[{0}]", request.MediaId);
            // Cache lookups are by the media id's string form, the same id used when the key was
            // written.
            CachedPackageKey cachedKey = await getCachedKey(request);
            if (cachedKey == null)
            {
                // Without a cached key the original connection exception continues.
                // `DecryptMessage` turns it into a `ConnectionException` for endpoint or timeout
                // failures, otherwise an `AccessPackageException`.
                throw ex;
            }

            Logger.LogDebug(CommonLoggingEventCodes.UsingCachedESIKey, "Using found cached key for package. PackageId:[{0}]", request.MediaId);
            // The access info was stored as UTF-8 JSON by `writeKeyToCache`; the key is reattached
            // from the separately stored raw bytes.
            MediaAccessInfo accessInfo = JsonConvert.DeserializeObject<MediaAccessInfo>(Encoding.UTF8.GetString(cachedKey.AccessInfo));
            accessInfo.Key = Secret.FromByteArray(cachedKey.Key, SecretProtection.None);

            return accessInfo;
        }

        private void deleteKeyFromCache(string packageId)
        {
            try
            {
                // The package id can be null when the media id was never read; any failure is
                // logged and not rethrown.
                _keyStorageProvider.GetKeyStorage().DeletePackageKey(packageId);
            }
            catch (Exception e)
            {
                Logger.LogWarning(CommonLoggingEventCodes.FailedToDeleteKeyFromCache, e, "Failed to delete package key from cache. PackageId:[{0}]", packageId);
            }
        }

        /// <summary>
        /// Writes the key for a package to the cache.
        /// </summary>
        /// <param name="accessInfo">The key and access info to write to the cache</param>        
        private void writeKeyToCache(MediaAccessInfo accessInfo)
        {
            // Obtained outside the try, so a failure here is not swallowed; it reaches
            // `accessPackage`, whose catch handles it.
            var keyStorage = _keyStorageProvider.GetKeyStorage();

            try
            {
                // Get access info to bytes
                byte[] accessInfoBytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(accessInfo));
                
                //get package key to bytes
                using var packagekey = accessInfo.Key.Copy();
                byte[] packagekeyBytes = packagekey.Unprotect().ToArray();

                keyStorage.AddPackageKey(
                    new CachedPackageKey(
                        id: accessInfo.Id.ToString(),
                        name: accessInfo.ClassificationDisplayName,
                        key: packagekeyBytes,
                        cacheUntilUtc: accessInfo.CacheUntilUtc.Value,
                        accessInfo: accessInfoBytes));
            }
            catch (Exception ex)
            {
                Logger.LogWarning(CommonLoggingEventCodes.FailedtoCacheKey, ex, "Failed to write key to cache");
            }
        }

        private async Task<CachedPackageKey> getCachedKey(MediaAccessRequest request)
        {
            try
            {
                return await _keyStorageProvider.GetKeyStorage().GetPackageKey(request.MediaId.ToString());
            }
            catch (Exception e)
            {
                // Cache read errors become null, which makes `handleExceptionOnPackageRequest`
                // rethrow the connection failure.
                Logger.LogWarning(CommonLoggingEventCodes.FailedKeyFromCache, e, "Failed to get key from cache id:[{0}]", request.MediaId.ToString());
                return null;
            }
        }

        private MediaProperties getMediaProperties(IMailMessage message, string classificationId, SessionInfo currentSession)
        {
            // `classificationId` must match a label in the session's classification policy;
            // otherwise `classification` is null and reading its `Id` throws.
            var classification = currentSession.Policies
                .FindAndDecode<ClassificationPolicy>()
                .Labels.FirstOrDefault(x => x.Id == classificationId);

            return new MediaProperties
            {
                BurningUtc = DateTime.UtcNow,
                Description = message.Subject,
                RecipientList = null,
                SecurityLabelId = classification.Id,
                SecurityLabelName = classification.Name
            };
        }

        private MediaContents getMediaContents(IContainer container, DataExchangeMechanism dem, StorageKey storageKey)
        {
            var mediaContents = new MediaContents
            {
                MediaLabel = container.MediaLabel,
                DirectoryHash = new HashInfo
                {
                    Algorithm = DEMHashAlgorithms.SHA256,
                    Value = container.CalculateDirectoryHash(HashAlgorithmId.SHA256)
                },
                MediaSize = DeviceStorage.GetInfo(storageKey).Length,
                DEMId = dem.Id,
                FilesCount = 0,
                TotalSize = 0
            };

            // Counts every file node in the tree, treating an unknown uncompressed length as zero.
            // For example, files of 10, null and 5 bytes give `FilesCount` 3 and `TotalSize` 15.
            foreach (var file in container.Root.EntriesRecursive.Where(n => n is IFileNode).Select(node => node.ToFile()))
            {
                mediaContents.FilesCount++;
                mediaContents.TotalSize += file.LengthUncompressed ?? 0;
            }

            if (dem.Configuration.IsMediasetUploadEnabled)
            {
                // With mediaset upload on, the shared container is switched to plain text and
                // written again, MACs ignored, into memory for `FileInfo`. This happens after its
                // header was already stored.
                container.DefaultContentsAlgorithm = AlgorithmId.PlainText;
                container.HeaderProtectionAlgorithm = AlgorithmId.PlainText;
                using (var ms = new MemoryStream())
                {
                    container.Write(null, ms, ContainerWriteOptions.IgnoreMacs);
                    mediaContents.FileInfo = ms.ToArray();
                }
            }

            using (var inputFs = DeviceStorage.Open(storageKey, StorageOpenFlags.Read))
            {
                // Hashes the stored container bytes with each algorithm the mechanism lists.
                mediaContents.CalculateHashes(inputFs, dem.HashAlgorithms);
            }

            return mediaContents;
        }

        private async Task<ClassificationPolicy> getClassificationPolicy()
        {
            // Syncs on every call, then dereferences the cached session, assuming the sync stored
            // one.
            await Synchronize();
            return (await SessionInfo.GetCached(DeviceStorage, Logger)).Policies.FindAndDecode<ClassificationPolicy>();
        }

        private ActiveDEMElement getActiveDemElement(IMailMessage message, DEMPolicy demPolicy, string classificationId)
        {
            Logger.GettingActiveDemElement();

            var demParameters = new DEMSelectionParameters
            {
                Application = DEMApplication.Mobile,
                EmailBody = message.MessageBody?.Html,
                EnvironmentFlags = EnvironmentFlags.Mobile,
                Subject = message.Subject,
                Product = DEMProduct.SDX,
                SecurityLabelId = classificationId
            };

            // Addresses from To, Cc and Bcc in that order; a null list contributes nothing.
            var recipients = new List<string>();
            recipients.AddRange(message.To?.Select(x => x.Address) ?? Enumerable.Empty<string>());
            recipients.AddRange(message.Cc?.Select(x => x.Address) ?? Enumerable.Empty<string>());
            recipients.AddRange(message.Bcc?.Select(x => x.Address) ?? Enumerable.Empty<string>());
            demParameters.Recipients = recipients.ToArray();

            var demInfo = demPolicy.GetActive(demParameters);
            if (demInfo.Count == 0)
            {
                // An empty result stops preparation, using the policy's message when it is
                // non-empty or a fixed fallback text.
                throw new PreparePackageException(demInfo.MessageText.NullIfEmpty() ?? "Please contact your system administrator (DEM01)", null, true);
            }

            var activeDem = demInfo.FirstOrDefault(di => di.Selected);
            var mailBoxType = DeviceSettings.GetMailboxType();
            // True only in online mode for Outlook or ExchangeOnline mailboxes.
            var isOutlookMailBoxTypeAndOnline = DeviceSettings.GetMailboxMode() == MailboxMode.Online && (mailBoxType == MailboxType.Outlook || mailBoxType == MailboxType.ExchangeOnline);

            // Falls back when nothing is selected, or when the selected mechanism is plaintext
            // outside an online Outlook or ExchangeOnline mailbox. For example, a selected
            // plaintext element on an offline mailbox is replaced by the first enabled element of
            // type `Plaintext`; if none exists, the method throws.
            if (activeDem is null || (!isOutlookMailBoxTypeAndOnline && activeDem.Mechanism.IsPlaintext))
            {
                var altDem = demInfo.FirstOrDefault(x => x.Enabled && x.Mechanism.Type == DEMType.Plaintext);
                if (altDem is null)
                {
                    throw new PreparePackageException(demInfo.MessageText.NullIfEmpty() ?? "Your policy is not configured to allow sending of encrypted content", null, true);
                }

                return altDem;
            }

            return activeDem;
        }

        public void ClearSessionToken()
        {
            // Delegates to the token cache received in the constructor.
            TokenCache.ClearSessionToken();
        }

        private static bool shouldUseClassification(SecurityLabel classification)
        {
            // Only the label's `ShowInMobile` setting decides the flag passed to each
            // `Classification`.
            return classification.ShowInMobile;
        }
    }
}
