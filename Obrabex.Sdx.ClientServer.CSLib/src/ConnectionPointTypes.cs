/*
 * Client-side types around media access. AccessDeniedException turns an access-denied SOAP fault
 * into a typed reason, with the creator, required policy notes and restrictions, and keeps them
 * through serialization. KeymatStorage holds encryption keys issued ahead of use. They are wrapped
 * under a key-encryption key that only the registered certificate can decrypt, and are stored as
 * XML. MediaOfflineInformation converts between the online and offline model types and turns an
 * offline access failure into the same AccessDeniedException an online one gives.
 */
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Security;
using System.Xml.Linq;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    [Serializable]
    public class LastCallInformation
    {
        public DateTime StartedTime;
        public TimeSpan Duration;
        public DateTime? ServerTimeUtc;
    }

    [Serializable]
    public class AccessDeniedException : ConnectionPointException
    {
        readonly AccessDenialReason _reason;
        readonly CreatorInfo _creator;
        readonly string[] _required;
        readonly Restriction[] _restrictions;
        AsRecipientInfo _recipientInfo;


        public AccessDenialReason Reason => _reason;
        public CreatorInfo CreatorInfo => _creator;
        public string[] RequiredPolicyNotes => _required;
        public Restriction[] RestrictionList => _restrictions;
        public AsRecipientInfo AsRecipientInfo { get => _recipientInfo; }

        /// <summary>
        /// The creator and the restrictions are copied field by field into new objects, while the
        /// required policy notes share the array from the details. A null creator or restriction
        /// list leaves its field null.
        /// </summary>
        public AccessDeniedException(SoapException original, CPFaultDetails details) : base(original, details)
        {
            if (details.CreatorInfo != null)
            {
                _creator = new CreatorInfo() { DisplayName = details.CreatorInfo.DisplayName, EmailAddress = details.CreatorInfo.EmailAddress, OrganizationCode = details.CreatorInfo.OrganizationCode, OrganizationName = details.CreatorInfo.OrganizationName, OrganizationNameVerified = details.CreatorInfo.OrganizationNameVerified, UserPrincipalName = details.CreatorInfo.UserPrincipalName };
            }

            if (details.AsRecipientInfo != null)
            {
                _recipientInfo = details.AsRecipientInfo;
            }

            _required = details.RequiredPolicyNotes;

            if (details.RestrictionList != null)
            {
                _restrictions = new Restriction[details.RestrictionList.Length];
                for (int i = 0; i < details.RestrictionList.Length; i++)
                    _restrictions[i] = new Restriction() { Id = details.RestrictionList[i].Id, Value = details.RestrictionList[i].Value, IsOptional = details.RestrictionList[i].IsOptional };
            }

            // Stays Unspecified unless a subcode below matches. The checks run in order and the
            // first match wins. The three federation subcodes all map to FederationProblems.
            _reason = AccessDenialReason.Unspecified;

            if (IsSubCode(CPFaultSubCode.MediaCannotBeModified))
                _reason = AccessDenialReason.MediaCannotBeModified;

            else if (IsSubCode(CPFaultSubCode.RecipientNotAllowed))
                _reason = AccessDenialReason.RecipientNotAllowed;

            else if (IsSubCode(CPFaultSubCode.InappropriateMediaState))
                _reason = AccessDenialReason.InappropriateMediaState;

            else if (IsSubCode(CPFaultSubCode.InsufficientPrivileges))
                _reason = AccessDenialReason.InsufficientPrivileges;

            else if (IsSubCode(CPFaultSubCode.PolicyBlock))
                _reason = AccessDenialReason.PolicyBlock;

            else if (IsSubCode(CPFaultSubCode.Expired))
                _reason = AccessDenialReason.Expired;

            else if (IsSubCode(CPFaultSubCode.NotYetValid))
                _reason = AccessDenialReason.NotYetValid;

            else if (IsSubCode(CPFaultSubCode.AuthenticationRequired))
                _reason = AccessDenialReason.AuthenticationRequired;

            else if (IsSubCode(CPFaultSubCode.AuthorAccountProblems))
                _reason = AccessDenialReason.AuthorAccountProblems;

            else if (IsSubCode(CPFaultSubCode.PolicyNoteMustBeAccepted))
                _reason = AccessDenialReason.PolicyNoteMustBeAccepted;

            else if (IsSubCode(CPFaultSubCode.PolicyNoteInvalidAnswer))
                _reason = AccessDenialReason.PolicyNoteInvalidAnswer;

            else if (IsSubCode(CPFaultSubCode.IncompatibleSoftware))
                _reason = AccessDenialReason.IncompatibleSoftware;

            else if (IsSubCode(CPFaultSubCode.FederationNotAllowed) || IsSubCode(CPFaultSubCode.FederationCertificateNotTrusted) || IsSubCode(CPFaultSubCode.FederationTryAnotherTrustNetwork))
                _reason = AccessDenialReason.FederationProblems;
        }

        /// <summary>
        /// Reads the same five keys that GetObjectData writes, so the key names in both places must
        /// stay in step.
        /// </summary>
        protected AccessDeniedException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
        {
            _reason = (AccessDenialReason)info.GetValue("Reason", typeof(AccessDenialReason));
            _creator = (Obrabex.Sdx.ClientServer.CSLib.cp.v1.CreatorInfo)info.GetValue("Creator", typeof(Obrabex.Sdx.ClientServer.CSLib.cp.v1.CreatorInfo));
            _required = (string[])info.GetValue("Required", typeof(string[]));
            _restrictions = (Restriction[])info.GetValue("Restrictions", typeof(Restriction[]));
            _recipientInfo = (AsRecipientInfo)info.GetValue("RecipientInfo", typeof(AsRecipientInfo));
        }


        public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("Reason", _reason);
            info.AddValue("Creator", _creator);
            info.AddValue("Required", _required);
            info.AddValue("Restrictions", _restrictions);
            info.AddValue("RecipientInfo", _recipientInfo);
            // The own fields are added first, then the base class adds its data to the same info.
            base.GetObjectData(info, context);
        }
    }

    /// <summary>
    /// Owns the packed key: Dispose disposes it. ToString shows only the key id, never the key.
    /// </summary>
    public sealed class PackedKeyWithId : IDisposable
    {
        public string KeyId { get; }
        public Secret PackedKey { get; }
        public PackedKeyWithId(string keyId, Secret keyValue)
        {
            KeyId = keyId;
            PackedKey = keyValue;
        }
        public override string ToString()
        {
            return "PackedKeyWithId(" + KeyId + ")";
        }
        public void Dispose()
        {
            PackedKey?.Dispose();
        }
    }

    /// <summary>
    /// Keys for one certificate, kept as a list ordered oldest first. The dirty flag marks changes
    /// not yet saved; Save clears it.
    /// </summary>
    public class KeymatStorage
    {
        private string _certThumbprint;
        private bool _dirty;
        private int _maxKeys;
        public const int MAX_KEYS = 1024;

        public bool IsDirty { get { return _dirty; } }
        public void ClearDirty() { _dirty = false; }
        /// <summary>
        /// Empties the list without marking the storage dirty and without forgetting the
        /// thumbprint.
        /// </summary>
        public void Clear() { _ki.Clear(); }
        public int Count { get { return _ki.Count; } }

        public KeymatStorage(int maxKeys = MAX_KEYS)
        {
            _maxKeys = maxKeys;
        }

        private readonly List<KeyInfo> _ki = new List<KeyInfo>();
        private class KeyInfo
        {
            public EncryptionAlgorithm Algorithm;
            public string KeyId;
            public DateTime NotAfterUtc;
            public byte[] WrappedKey, EncryptedKEK;

        }

        /// <summary>
        /// Hands out the first key of the algorithm that is less than 15 minutes past its
        /// NotAfterUtc. With NotAfterUtc at 10:00, the key is still taken at 10:10 but skipped at
        /// 10:20. Returns false when no key fits or when the certificate's thumbprint differs from
        /// the stored one. A null certificate matches only when no thumbprint is stored.
        /// </summary>
        public bool TryDequeueKey(EncryptionAlgorithm algorithm, X509Certificate2 certificate, out PackedKeyWithId keyWithId)
        {
            keyWithId = null;

            DateTime now = DateTime.UtcNow;
            var ki = _ki.FirstOrDefault(k => k.Algorithm == algorithm && (k.NotAfterUtc.AddMinutes(15) > now));
            if (ki == null || certificate?.Thumbprint != _certThumbprint)
                return false;
            // The key-encryption key is decrypted with the certificate and disposed when the using
            // block ends.
            using (var kek = EncryptionKeyHelper.DecryptWithCertificate(certificate, Secret.FromByteArray(ki.EncryptedKEK)))
            {
                // The key is removed only once its key-encryption key has been decrypted and
                // before it is unwrapped, so it is handed out at most once, even if unwrapping
                // then throws.
                if (_ki.Remove(ki))
                    _dirty = true;

                // The stored bytes are read with the listed protection layers, unprotected with
                // the key-encryption key, and then repacked for the algorithm. The intermediate
                // key is disposed afterwards.
                using (var midKey = Secret.FromByteArray(ki.WrappedKey, SecretProtection.DPAPICurrentMachine | SecretProtection.WAX128Bit | SecretProtection.Base64 | SecretProtection.UTF8).Unprotect(kek))
                {
                    keyWithId = new PackedKeyWithId(ki.KeyId, EncryptionKeyHelper.PackKey(ki.Algorithm, midKey));
                    return true;
                }
            }
        }

        public void EnqueueKeys(X509Certificate2 certificate, MediaEncryptedKeys keys)
        {
            // A different certificate makes every held key useless, since their key-encryption
            // keys belong to the old certificate, so the list is dropped and the new thumbprint is
            // stored.
            if (certificate.Thumbprint != _certThumbprint)
            {
                _certThumbprint = certificate.Thumbprint;
                _dirty = true;
                _ki.Clear();
            }

            var now = DateTime.UtcNow;
            // Every key of one batch shares the batch's key-encryption key array. A key that has
            // already expired gets 60 seconds from now: NotAfterUtc 09:00 at 10:00 becomes 10:01.
            _ki.AddRange(keys.Keys.Select((MediaEncryptedKey k) =>
                new KeyInfo()
                {
                    EncryptedKEK = keys.KEK,
                    WrappedKey = k.WrappedKeyValue,
                    Algorithm = (EncryptionAlgorithm)k.KeyType,
                    KeyId = k.KeyId,
                    NotAfterUtc = now > k.NotAfterUtc ? now.AddSeconds(60) : k.NotAfterUtc
                }
            ));
            // Removes the oldest keys to stay within the cap. With a cap of 1024, 1000 held keys
            // and 100 added, the first 76 are removed.
            if (_ki.Count > _maxKeys)
                _ki.RemoveRange(0, _ki.Count - _maxKeys);
            _dirty = true;
        }

        public void Save(System.IO.Stream stream)
        {
            // If writing throws, ClearDirty is not reached and the storage stays dirty.
            ToXElement().Save(stream);
            ClearDirty();
        }

        public static KeymatStorage Load(System.IO.Stream stream, int maxKeys = MAX_KEYS)
        {
            return FromXElement(XElement.Load(stream), maxKeys);
        }

        public static KeymatStorage FromXElement(XElement xe, int maxKeys = MAX_KEYS)
        {
            if (xe == null)
                throw new ArgumentNullException("xe");
            // Maps each kekId to its bytes. A duplicate kekId makes ToDictionary throw.
            var keks = xe.Element("keks").Elements("kek").ToDictionary(e => (int)e.Attribute("kekId"), e => Convert.FromBase64String(e.Value));

            // Starts clean because it matches the stream it was read from.
            KeymatStorage k = new KeymatStorage(maxKeys) { _certThumbprint = (string)xe.Attribute("thumbprint"), _dirty = false };
            k._ki.AddRange(xe.Element("keys").Elements("key").Select(x =>
                new KeyInfo()
                {
                    EncryptedKEK = keks[(int)x.Attribute("kekId")],
                    NotAfterUtc = ((DateTime)x.Attribute("notAfter")).ToUniversalTime(),
                    WrappedKey = Convert.FromBase64String(x.Value),
                    Algorithm = (EncryptionAlgorithm)(int)x.Attribute("alg"),
                    KeyId = (string)x.Attribute("keyId")
                }
            ));
            // Keys already past NotAfterUtc are dropped on load, without the 15-minute grace, and
            // the storage is marked dirty so the next save writes the shorter list.
            if (k._ki.RemoveAll(x => x.NotAfterUtc < DateTime.UtcNow) > 0)
                k._dirty = true;
            return k;
        }

        /// <summary>
        /// Writes only keys still valid now; expired keys stay in the list but are left out of the
        /// XML. Distinct on byte arrays compares references, so keys that share a batch's
        /// key-encryption key array store it once. Two batches give kek elements 0 and 1. Each key
        /// finds its kekId by the same reference through Array.IndexOf. The thumbprint attribute is
        /// omitted when no thumbprint is set.
        /// </summary>
        public XElement ToXElement()
        {
            var now = DateTime.UtcNow;
            var kw = _ki.Where(x => x.NotAfterUtc > now).ToList();
            var keks = kw.Select(x => x.EncryptedKEK).Distinct().ToArray();

            return new XElement("KStorage",
                _certThumbprint == null ? null : new XAttribute("thumbprint", _certThumbprint),
                new XElement("keks",
                    keks.Select((i, n) => new XElement("kek", new XAttribute("kekId", n), Convert.ToBase64String(i)))),
                new XElement("keys",
                    kw.Select(k => new XElement("key",
                        new XAttribute("kekId", Array.IndexOf(keks, k.EncryptedKEK)),
                        new XAttribute("keyId", k.KeyId),
                        new XAttribute("notAfter", k.NotAfterUtc),
                        new XAttribute("alg", (int)k.Algorithm),
                        Convert.ToBase64String(k.WrappedKey)))
                )
            );
        }
    }

    public class MediaOfflineInformation : MediaOfflineInformationBase
    {
        public MediaOfflineInformation() : base() { }

        public MediaOfflineInformation(MediaId mid, byte[] data) : base(translateToOffline(mid), data)
        {
        }

        public MediaOfflineInformation(UserAccountInfo creatorInfo, DEMOffline offline, MediaId mid, Secret mediaKey, MediaProperties mediaProperties) : base(translateToOffline(creatorInfo), offline, translateToOffline(mid), mediaKey, translateToOffline(mediaProperties))
        {
        }

        /// <summary>
        /// Restrictions are stored as their ToString text, and translateFromOffline rebuilds them
        /// through the Restriction string constructor. A null restriction list leaves Restrictions
        /// unset.
        /// </summary>
        static OfflineMediaProperties translateToOffline(MediaProperties mediaProperties)
        {
            OfflineMediaProperties omp = new OfflineMediaProperties()
            {
                Description = mediaProperties.Description,
                NotAfterUtc = mediaProperties.NotAfterUtc,
                NotBeforeUtc = mediaProperties.NotBeforeUtc
            };

            if (mediaProperties.RestrictionList != null)
            {
                omp.Restrictions = new string[mediaProperties.RestrictionList.Length];
                for (int i = 0; i < omp.Restrictions.Length; i++)
                    omp.Restrictions[i] = mediaProperties.RestrictionList[i].ToString();
            }
            return omp;
        }

        /// <summary>
        /// The offline creator is converted on each read; the result is null when there is no
        /// creator.
        /// </summary>
        public CreatorInfo CreatorInfo => translateFromOffline(base.CreatorInfo);

        /// <summary>
        /// A null result passes through as null, and each note is converted in order.
        /// </summary>
        public PolicyNote[] GetPolicyNotes(string[] ids)
        {
            OfflinePolicyNote[] r = base.GetPolicyNotes(ids);
            if (r == null)
                return null;

            PolicyNote[] r2 = new PolicyNote[r.Length];
            for (int i = 0; i < r.Length; i++)
                r2[i] = translateFromOffline(r[i]);

            return r2;
        }

        public Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaAccessInfo AccessOffline(Secret password, string[] acceptedPolicyIds)
        {
            // The creator is put into the fault details before access is tried, so a denial
            // carries it just as an online fault would.
            CPFaultDetails faultDetails = new CPFaultDetails();
            OfflineUserInfo ce = base.CreatorInfo;
            if (ce != null)
            {
                faultDetails.CreatorInfo = new CreatorInfoData() { DisplayName = ce.DisplayName, EmailAddress = ce.EmailAddress, OrganizationCode = ce.OrganizationCode, OrganizationName = ce.OrganizationName, OrganizationNameVerified = ce.OrganizationNameVerified, TelephoneNumber = ce.TelephoneNumber, UserPrincipalName = ce.UserPrincipalName };
            }

            try
            {
                OfflineMediaAccessInfo ai = base.AccessOffline(password, acceptedPolicyIds);
                return new Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaAccessInfo()
                {
                    ClassificationDisplayName = ai.ClassificationDisplayName,
                    CreatorInfo = CreatorInfo,
                    Description = ai.Description,
                    Id = translateFromOffline(ai.Id),
                    Key = ai.Key,
                    RestrictionList = translateFromOffline(ai.Restrictions),
                    Sensitivity = ai.Sensitivity,
                    Status = MediaStatus.Active
                };
            }
            catch (OfflineMediaException r)
            {
                // Convert the exception to an AccessDenied
                faultDetails.RequiredPolicyNotes = r.PolicyNoteIds;
                if (r.Restrictions != null)
                {
                    faultDetails.RestrictionList = new RestrictionCommon[r.Restrictions.Length];
                    for (int i = 0; i < r.Restrictions.Length; i++)
                    {
                        var x = new Restriction(r.Restrictions[i]);
                        faultDetails.RestrictionList[i] = new RestrictionCommon() { Id = x.Id, IsOptional = x.IsOptional, Value = x.Value };
                    }
                }

                // The access-denied code takes the offline subcode as its inner code, so
                // AccessDeniedException derives the same Reason it would from the server.
                var code = new FaultCode(CPFaultCode.AccessDenied.ToString(), new FaultCode(r.FaultSubCode.SubCode));

                // The action string is built from the IMediaAccess interface name, matching the
                // AccessMedia call the fault stands for.
                throw new AccessDeniedException(new SoapException(r.Message, code, "http://sdx.obrabex.com/namespace/cp/1/" + typeof(IMediaAccess).Name + "/AccessMedia"), faultDetails);
            }
        }

        private static OfflineMediaId translateToOffline(MediaId mid)
        {
            return new OfflineMediaId()
            {
                MediaGuid = mid.MediaGuid,
                OrganizationId = mid.OrganizationId,
                ServerName = mid.ServerName
            };
        }

        /// <summary>
        /// Null in gives null out. The same holds for the user info and restriction helpers below.
        /// </summary>
        private CreatorInfo translateFromOffline(OfflineUserInfo offlineUserInfo)
        {
            if (offlineUserInfo == null)
                return null;

            return new CreatorInfo()
            {
                DisplayName = offlineUserInfo.DisplayName,
                EmailAddress = offlineUserInfo.EmailAddress,
                OrganizationCode = offlineUserInfo.OrganizationCode,
                OrganizationName = offlineUserInfo.OrganizationName,
                OrganizationNameVerified = offlineUserInfo.OrganizationNameVerified,
                TelephoneNumber = offlineUserInfo.TelephoneNumber,
                UserPrincipalName = offlineUserInfo.UserPrincipalName
            };
        }

        static OfflineUserInfo translateToOffline(UserAccountInfo info)
        {
            if (info == null)
                return null;
            return new OfflineUserInfo()
            {
                DisplayName = info.DisplayName,
                EmailAddress = info.EmailAddress,
                OrganizationCode = info.OrganizationCode,
                OrganizationName = info.OrganizationName,
                OrganizationNameVerified = info.OrganizationNameVerified,
                TelephoneNumber = info.TelephoneNumber,
                UserPrincipalName = info.UserPrincipalName
            };
        }

        private Restriction[] translateFromOffline(string[] r)
        {
            if (r == null)
                return null;

            Restriction[] r2 = new Restriction[r.Length];

            for (int i = 0; i < r2.Length; i++)
                r2[i] = new Restriction(r[i]);

            return r2;
        }

        /// <summary>
        /// Copies the three identifying fields back to the online MediaId type; there is no null
        /// check here.
        /// </summary>
        private Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaId translateFromOffline(OfflineMediaId mid)
        {
            return new Obrabex.Sdx.ClientServer.CSLib.cp.v1.MediaId()
            {
                MediaGuid = mid.MediaGuid,
                OrganizationId = mid.OrganizationId,
                ServerName = mid.ServerName
            };
        }

        private Obrabex.Sdx.ClientServer.CSLib.cp.v1.PolicyNote translateFromOffline(OfflinePolicyNote offlinePolicyNote)
        {
            if (offlinePolicyNote == null)
                return null;

            return new PolicyNote()
            {
                AcceptText = offlinePolicyNote.AcceptText,
                BodyHtml = offlinePolicyNote.BodyHtml,
                DenyText = offlinePolicyNote.DenyText,
                Id = offlinePolicyNote.Id,
                IsAcceptCacheable = offlinePolicyNote.IsAcceptCacheable,
                IsLegacy = offlinePolicyNote.IsLegacy,
                Title = offlinePolicyNote.Title
            };
        }
    }
}
