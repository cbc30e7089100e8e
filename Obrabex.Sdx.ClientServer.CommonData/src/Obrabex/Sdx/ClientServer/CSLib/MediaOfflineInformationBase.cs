/*
 * Builds, serializes and opens an offline-access block that is attached to a container as
 * extension 32. The generating constructor makes one random password per requested generation. For
 * each one it encrypts a record under a key derived from that password; the record holds the media
 * key, restrictions, required policy-note ids, a hash of all policy notes and the validity bounds.
 * ToArray writes the policy notes in clear, the note and creator info encrypted under a key taken
 * from the media GUID, and then the salted password records; readBinary parses the same layout
 * back. AccessOffline tries a typed password against every record and returns the media key and
 * metadata from the first record that decrypts and passes its checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Obrabex.Sdx.Container;
using System.IO;
using Obrabex.Sdx.Container.Streams;
using Obrabex.Sdx.ClientServer.CommonData;
using System.Collections.ObjectModel;
using Obrabex.Common.Crypto;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    /// <summary>
    /// Handles the container extension and also holds the offline state. The parsing paths fill
    /// only the notes, public info, media id and sealed password records, while the generating
    /// constructor also keeps plaintext passwords and validity fields.
    /// </summary>
    public abstract class MediaOfflineInformationBase : IExtensionHandler
    {
        /// <summary>
        /// First Int32 of the serialized block; readBinary throws ContainerCorruptedException when
        /// it differs.
        /// </summary>
        private const int Magic = 842334209;
        /// <summary>
        /// Iteration count written into every new password record; readers use the count stored in
        /// each record, so changing this affects only newly generated records.
        /// </summary>
        private const int IterationCount = 65536;
        /// <summary>
        /// Extension type id under which the block is stored and recognized.
        /// </summary>
        private const short ET_OfflineAccess = 32;

        /// <summary>
        /// Password and PolicyNoteIds are set only by the generating constructor; after readBinary
        /// only Salt, EncryptedData and IterationsCount are present.
        /// </summary>
        private class InternalPasswordInfo
        {
            public OfflinePassword Password;
            public String[] PolicyNoteIds;
            public byte[]  Salt;
            public byte[] EncryptedData;
            public Int32 IterationsCount;
        }

        private DateTime?  _notBeforeUtc;
        private DateTime? _notAfterUtc;
        private string _mediaDescription;
        private InternalPasswordInfo[]  _passwords = null;
        private DEMPolicyNote[] _notes;

        /// <summary>
        /// SHA-256 over the policy notes exactly as writePolicyNotes serializes them; it is sealed
        /// into each password record and compared in AccessOffline, which binds a record to one
        /// exact note set.
        /// </summary>
        private byte[] _notesHash;

        private class PublicOfflineInfo
        {
            public string Note;
            public OfflineUserInfo CreatorInfo;

            /// <summary>
            /// Reads the layout ToByteArray writes: the note string, a flag byte, and, when the
            /// flag is 1, six strings and a bool.
            /// </summary>
            public static PublicOfflineInfo FromByteArray(byte[] data)
            {
                PublicOfflineInfo pi = new PublicOfflineInfo();
                using(BinaryReader br = new BinaryReader(new MemoryStream(data)))
                {
                    pi.Note = readStr(br);
                    // Any flag value other than 1 leaves CreatorInfo null.
                    if (br.ReadByte() == 1)
                    {
                        pi.CreatorInfo = new OfflineUserInfo();

                        pi.CreatorInfo.DisplayName = readStr(br);
                        pi.CreatorInfo.UserPrincipalName = readStr(br);
                        pi.CreatorInfo.EmailAddress = readStr(br);
                        pi.CreatorInfo.TelephoneNumber = readStr(br);
                        pi.CreatorInfo.OrganizationName = readStr(br);
                        pi.CreatorInfo.OrganizationCode = readStr(br);
                        pi.CreatorInfo.OrganizationNameVerified = br.ReadBoolean();
                    }
                }

                return pi;

            }

            /// <summary>
            /// Empty strings come back as null, matching ToByteArray which writes null as empty, so
            /// null and empty cannot be told apart after a round trip.
            /// </summary>
            private static string readStr(BinaryReader br)
            {
                string s = br.ReadString();
                return string.IsNullOrEmpty(s) ? null : s;
            }
            public byte[] ToByteArray()
            {
                using (BinaryWriter bw = new BinaryWriter(new System.IO.MemoryStream()))
                {
                    bw.Write(this.Note ?? string.Empty);
                    if (this.CreatorInfo != null)
                    {
                        bw.Write((byte)1);
                        bw.Write(this.CreatorInfo.DisplayName ?? string.Empty);
                        bw.Write(this.CreatorInfo.UserPrincipalName ?? string.Empty);
                        bw.Write(this.CreatorInfo.EmailAddress ?? string.Empty);
                        bw.Write(this.CreatorInfo.TelephoneNumber ?? string.Empty);
                        bw.Write(this.CreatorInfo.OrganizationName ?? string.Empty);
                        bw.Write(this.CreatorInfo.OrganizationCode ?? string.Empty);
                        bw.Write(this.CreatorInfo.OrganizationNameVerified);
                    }
                    else
                    {
                        bw.Write((byte)0);
                    }
                    bw.Flush();
                    // Flushed before copying so the array holds every written byte.
                    return ((MemoryStream)bw.BaseStream).ToArray();
                }
            }
        }

        public class OfflineMediaId
        {
            public Guid MediaGuid;

            public Guid? OrganizationId;

            public string ServerName;
        }

        public class OfflinePolicyNote
        {
            public string Id;
            public string Title;
            public string AcceptText;
            public string DenyText;
            public string BodyHtml;
            public bool IsLegacy;
            public bool IsAcceptCacheable;
        }

        public class OfflineUserInfo
        {
            public string DisplayName;
            public string UserPrincipalName;
            public string EmailAddress;
            public string TelephoneNumber;
            public string OrganizationName;
            public string OrganizationCode;
            public bool OrganizationNameVerified;
        }

        public class OfflineMediaProperties
        {
            public DateTime? NotAfterUtc;
            public DateTime? NotBeforeUtc;
            public string Description;
            public string[] Restrictions;
        }

        public class OfflineMediaAccessInfo
        {
            public OfflineMediaId Id;
            public OfflineUserInfo CreatorInfo;
            public String Description;
            public Secret Key;
            public string[] Restrictions;
            public int Sensitivity;
            public string ClassificationDisplayName;
        }


        private PublicOfflineInfo _offlineInfo;
        private OfflineMediaId _mediaId;

       
        /// <summary>
        /// 32 symbols, so each password character carries 5 bits and a random byte masked with 31
        /// indexes it directly; AccessOffline keeps only characters from this set.
        /// </summary>
        private const string keySpace = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

        /// <summary>
        /// Resets state and parses the block ToArray writes; null or empty data leaves the instance
        /// empty. Validity fields and plaintext passwords are not restored here.
        /// </summary>
        private void readBinary(OfflineMediaId mid, byte[] data)
        {
            this._passwords = null;
            this._notes = null;
            this._offlineInfo = null;
            this._mediaId = mid;

            if (data == null || data.Length == 0)
                return;

            using (BinaryReader br = new BinaryReader(new MemoryStream(data, false)))
            {
                // read magic
                if (br.ReadInt32() != Magic)
                    throw new ContainerCorruptedException();

                // The count is a UInt16, and the field order must match writePolicyNotes.
                this._notes = new DEMPolicyNote[br.ReadUInt16()];
                for (int i = 0; i < this._notes.Length; ++i)
                {
                    this._notes[i] = new DEMPolicyNote()
                    {
                        PolicyNoteId = br.ReadString(),
                        Title = br.ReadString(),
                        BodyHtml = br.ReadString(),
                        AcceptText = br.ReadString(),
                        DenyText = br.ReadString()
                    };
                }

                // The hash is recomputed from the parsed notes rather than read from the block, so
                // any change to the clear notes makes AccessOffline's comparison fail.
                this._notesHash = calculatePolicyNotesHash(this._notes);

                using (SymmetricAlgorithm aes = CryptoFactory.CreateAES())
                {
                    // The 16 GUID bytes with the first byte altered form a 128-bit AES key, the
                    // same derivation ToArray uses.
                    byte[] key = this._mediaId.MediaGuid.ToByteArray();
                    key[0] ^= (byte)'#';
                    // Length prefix is the UInt16 written by ToArray.
                    byte[] nfoEnc = br.ReadBytes(br.ReadUInt16());
                    using (ICryptoTransform decryptor = aes.CreateDecryptor(key, new byte[16])) // zero iv ok since key is unique to media guid
                    {
                        byte[] nfoBin = decryptor.TransformFinalBlock(nfoEnc, 0, nfoEnc.Length);
                        this._offlineInfo = PublicOfflineInfo.FromByteArray(nfoBin);
                    }
                }

                // Each record is an Int32 iteration count, a UInt16-prefixed salt and a
                // UInt16-prefixed ciphertext; Password stays null, so GetOfflineData lists no
                // passwords for a parsed instance.
                this._passwords = new InternalPasswordInfo[br.ReadUInt16()];
                for (int i = 0; i < this._passwords.Length; i++)
                {
                    Int32 iterations = br.ReadInt32();
                    byte[] salt = br.ReadBytes(br.ReadUInt16());
                    byte[] encrypted = br.ReadBytes(br.ReadUInt16());

                    this._passwords[i] = new InternalPasswordInfo()
                    {
                        Salt = salt,
                        EncryptedData = encrypted,
                        IterationsCount = iterations
                    };
                }
            }
        }

        /// <summary>
        /// Hashes exactly the bytes writePolicyNotes emits, so the hash matches the serialized
        /// header.
        /// </summary>
        private static byte[] calculatePolicyNotesHash(DEMPolicyNote[] notes)
        {
            using (HashAlgorithm ha = CryptoFactory.CreateSHA256())
            using (System.IO.MemoryStream ms = new MemoryStream())
            {
                writePolicyNotes(ms, notes);
                return ha.ComputeHash(ms.ToArray());
            }
        }

        /// <summary>
        /// Writes a UInt16 count, then five strings per note in the order readBinary reads them;
        /// null notes gives a count of 0.
        /// </summary>
        private static void writePolicyNotes(Stream st, DEMPolicyNote[] notes)
        {
            using (BinaryWriter bw = new BinaryWriter(new StreamLeaveOpen(st)))
            {
                ushort l = 0;
                if (notes != null)
                {
                    l = (ushort)notes.Length;
                }
                bw.Write(l);
                for (int i = 0; i < l; ++i)
                {
                    DEMPolicyNote n = notes[i];
                    bw.Write(n.PolicyNoteId);
                    bw.Write(n.Title);
                    bw.Write(n.BodyHtml);
                    bw.Write(n.AcceptText);
                    bw.Write(n.DenyText);
                }
            }
        }

        /// <summary>
        /// Leaves every field null, so IsEmpty is true until ProcessExtension parses data.
        /// </summary>
        protected MediaOfflineInformationBase()
        {
        }

        protected MediaOfflineInformationBase(OfflineMediaId mid, byte[] data)
        {
            this.readBinary(mid, data);
        }

        /// <summary>
        /// A null offline leaves the instance empty. Otherwise mediaProperties must be non-null,
        /// and so must creatorInfo when ShowCreatorIdentity is true.
        /// </summary>
        protected MediaOfflineInformationBase(OfflineUserInfo creatorInfo, DEMOffline offline,OfflineMediaId mid, Secret mediaKey, OfflineMediaProperties mediaProperties)
        {
            if (offline == null)
            {
                return;
            }

            this._offlineInfo = new PublicOfflineInfo();

            this._offlineInfo.Note = offline.Note;
            this._mediaId = mid;
            this._notAfterUtc = mediaProperties.NotAfterUtc;
            this._notBeforeUtc = mediaProperties.NotBeforeUtc;
            this._mediaDescription = mediaProperties.Description;

            // Creator identity is copied only when explicitly requested; otherwise the public
            // block carries just the note.
            if (offline.ShowCreatorIdentity == true)
            {
                this._offlineInfo.CreatorInfo = new OfflineUserInfo()
                {
                    DisplayName = creatorInfo.DisplayName,
                    EmailAddress = creatorInfo.EmailAddress,
                    OrganizationCode = creatorInfo.OrganizationCode,
                    OrganizationName = creatorInfo.OrganizationName,
                    UserPrincipalName = creatorInfo.UserPrincipalName,
                    OrganizationNameVerified = creatorInfo.OrganizationNameVerified,
                    TelephoneNumber = creatorInfo.TelephoneNumber
                };
            }

            // Without GeneratePasswords no records are made and IsEmpty stays true, so
            // AddExtensions writes nothing.
            if (offline.GeneratePasswords != null)
            {
                this._passwords = new InternalPasswordInfo[offline.GeneratePasswords.Length];

                for (int i = 0; i < this._passwords.Length; i++)
                {

                    DEMPasswordGeneration pg = offline.GeneratePasswords[i];

                    // Fixed 16384-byte plaintext buffer; the MemoryStream over it cannot grow, so
                    // a record larger than this makes writing throw.
                    byte[] b = new byte[16384];
                    byte[] randomBytes = new byte[1];


                    // One character per 5 bits, rounded up, and two bytes per character (UTF-16
                    // little-endian, high byte zero). StrengthBits 64 gives (64+4)/5 = 13
                    // characters, which is 26 bytes.
                    Secret randomPw = new Secret((pg.StrengthBits + 4) / 5 * 2);
                    for (int j = 0; j < randomPw.Length; j += 2)
                    {
                        CryptoFactory.Random.GetBytes(randomBytes);
                        // Masking with 31 maps the 256 byte values evenly onto the 32 symbols.
                        randomPw[j] = (byte)keySpace[randomBytes[0] & 31];
                        randomPw[j + 1] = (byte)'\0';
                    }


                    // The random 16-byte salt also serves as the AES IV for this record.
                    byte[] salt = new byte[16];
                    CryptoFactory.Random.GetBytes(salt);

                    InternalPasswordInfo data = new InternalPasswordInfo()
                    {
                        Password = new OfflinePassword()
                        {
                            Password = randomPw,
                            Restrictions = pg.Restrictions,
                            PasswordDescription = pg.Description
                        },
                        PolicyNoteIds = pg.PolicyNoteIds,
                        Salt = salt,
                        IterationsCount = IterationCount
                    };
                    this._passwords[i] = data;

                    // Gives the same value on every iteration; it must be set before it is sealed
                    // into the record below.
                    this._notesHash = calculatePolicyNotesHash(offline.PolicyNotes);


                    byte[] rp = randomPw.ToArray();

                    // Derives the record key from the UTF-16 password bytes; AccessOffline must
                    // rebuild the identical byte sequence to reach the same key.
                    PasswordDeriveBytes pdb = new PasswordDeriveBytes(rp, data.Salt, "SHA256", data.IterationsCount);
                    
                    try
                    {
                        int tot_sz;

                        using (BinaryWriter bw = new BinaryWriter(new MemoryStream(b, true)))
                        {
                            // Works on an unprotected copy so the caller's mediaKey stays
                            // protected; the copy is disposed once written.
                            using (Secret protMediaKey2 = mediaKey.Copy().Unprotect())
                            {
                                byte[] mediaKeyBytes = protMediaKey2.ToArray();
                                bw.Write((ushort)mediaKeyBytes.Length);
                                bw.Write(mediaKeyBytes, 0, mediaKeyBytes.Length);

                                // The count covers password restrictions and then media
                                // restrictions, in the order they are written, and AccessOffline
                                // returns them as one array.
                                ushort rc = (ushort)(pg.Restrictions == null ? 0 : pg.Restrictions.Length);
                                if (mediaProperties.Restrictions != null)
                                    rc += (ushort)mediaProperties.Restrictions.Length;
                                bw.Write(rc);
                                if (pg.Restrictions != null)
                                {
                                    foreach (string r in pg.Restrictions)
                                        bw.Write(r);
                                }
                                if (mediaProperties.Restrictions != null)
                                {
                                    foreach (string r in mediaProperties.Restrictions)
                                        bw.Write(r.ToString());
                                }

                                int rnc = (ushort)(pg.PolicyNoteIds == null ? 0 : pg.PolicyNoteIds.Length);
                                bw.Write((ushort)rnc);
                                if (rnc > 0)
                                {
                                    foreach (string r in pg.PolicyNoteIds)
                                        bw.Write(r);
                                }

                                // Binds the record to the policy notes held in the clear header.
                                bw.Write(this._notesHash);

                                bw.Write(this._mediaDescription ?? string.Empty);

                                bw.Write(offline.GeneratePasswords[i].Sensitivity);

                                bw.Write(offline.GeneratePasswords[i].ClassificationDisplayName ?? string.Empty);

                                // The bounds are written as FILETIME longs, notAfter first and
                                // then notBefore, with -1 for no bound; AccessOffline reads them
                                // in this order.
                                if (_notAfterUtc.HasValue)
                                {
                                    bw.Write(_notAfterUtc.Value.ToFileTimeUtc());
                                }
                                else
                                {
                                    bw.Write(-1L);              // Never expires
                                }
                                if (_notBeforeUtc.HasValue)
                                {
                                    bw.Write(_notBeforeUtc.Value.ToFileTimeUtc());
                                }
                                else
                                {
                                    bw.Write(-1L);              // No lower bound on validity
                                }
                            }
                            bw.Flush();

                            // Calculate checksum on decrypted data structure and append
                            using (HashAlgorithm sha = CryptoFactory.CreateSHA256())
                            {
                                // SHA-256 over every byte written so far, appended so that
                                // AccessOffline can detect a decryption made with the wrong
                                // password.
                                byte[] h = sha.ComputeHash(b, 0, (int)bw.BaseStream.Position);
                                bw.Write(h, 0, h.Length);
                            }
                            tot_sz = (int)bw.BaseStream.Position;
                        }

                        using (SymmetricAlgorithm aes = CryptoFactory.CreateAES())
                        {
                            // The 32 derived bytes give an AES-256 key, and the salt is the IV.
                            using (ICryptoTransform encryptor = aes.CreateEncryptor(pdb.GetBytes(32), data.Salt))
                            {
                                data.EncryptedData = encryptor.TransformFinalBlock(b, 0, tot_sz);
                            }
                        }
                    }
                    finally
                    {
                        // Even if encryption fails, this disposes the derivation object, zeroes
                        // the raw password copy and the plaintext buffer, and re-protects the
                        // stored password.
                        if (pdb != null)
                            ((IDisposable)pdb).Dispose();
                        Secret.Zeroize(rp);
                        Secret.Zeroize(b);
                        randomPw.Protect();
                    }
                }
            }

            // Kept for ToArray, which writes the notes into the clear header.
            this._notes = offline.PolicyNotes;
        }


        /// <summary>
        /// True when there are no password records; ToArray and GetOfflineData then return null,
        /// AddExtensions adds nothing and AccessOffline fails.
        /// </summary>
        public bool IsEmpty
        {
            get { return this._passwords == null || this._passwords.Length == 0; }
        }

        public string Note
        {
            get
            {
                if (this._offlineInfo == null)
                    return null;
                else
                    return this._offlineInfo.Note;
            }
        }

        public OfflineUserInfo CreatorInfo
        {
            get
            {
                if (this._offlineInfo == null)
                    return null;
                else
                    return this._offlineInfo.CreatorInfo;
            }
        }

        /// <summary>
        /// For each requested id in order, adds every stored note with that id. Unmatched ids are
        /// skipped and repeated ids give repeated entries; null ids gives null, and no stored notes
        /// gives an empty array.
        /// </summary>
        public OfflinePolicyNote[] GetPolicyNotes(string[] ids)
        {
            if(ids == null)
            {
                return null;
            }
            List<OfflinePolicyNote> policyNotes = new List<OfflinePolicyNote>();
            if(this._notes != null)
            {
                foreach(var id in ids)
                {
                    foreach(var note in this._notes)
                    {
                        if(note.PolicyNoteId == id)
                        {
                            policyNotes.Add(new OfflinePolicyNote()
                            {
                                Id = note.PolicyNoteId,
                                AcceptText = note.AcceptText,
                                BodyHtml = note.BodyHtml,
                                DenyText = note.DenyText,
                                IsLegacy = false,
                                IsAcceptCacheable = false,
                                Title = note.Title
                            });
                        }
                    }
                }
            }
            return policyNotes.ToArray();
        }

        /// <summary>
        /// Serilize public header data
        /// </summary>
        public byte[] ToArray()
        {
            // Layout is the magic, the clear policy notes, the UInt16-prefixed encrypted public
            // info, a UInt16 record count and then each record, as readBinary expects; an empty
            // instance gives null.
            if (this.IsEmpty == true)
                return null;

            using (MemoryStream ms = new MemoryStream())
            {
                using (BinaryWriter bw = new BinaryWriter(new StreamLeaveOpen(ms)))
                {
                    // write magic
                    bw.Write(Magic);
                    // Flushed so the magic is in the stream before writePolicyNotes writes to it
                    // through its own writer.
                    bw.Flush();

                    writePolicyNotes(ms, _notes);

                    using (SymmetricAlgorithm aes = CryptoFactory.CreateAES())
                    {
                        byte[] key = _mediaId.MediaGuid.ToByteArray();
                        byte[] iv = new byte[16]; // zero iv is ok since key is unique to media
                        
                        key[0] ^= (byte)'#';
                        // Both the generating constructor and readBinary set _offlineInfo before
                        // any records, so it is present whenever this point is reached.
                        byte[] nfoBin = this._offlineInfo.ToByteArray();
                        using (ICryptoTransform encryptor = aes.CreateEncryptor(key,iv))
                        {
                            byte[] nfoEnc = encryptor.TransformFinalBlock(nfoBin, 0, nfoBin.Length);
                            bw.Write((ushort)nfoEnc.Length);
                            bw.Write(nfoEnc, 0, nfoEnc.Length);
                        }
                    }

                    ushort l = 0;
                    if (this._passwords != null)
                    {
                        l = (ushort)this._passwords.Length;
                    }
                    bw.Write(l);

                    if (l > 0)
                    {
                        foreach (var e in this._passwords)
                        {
                            bw.Write(e.IterationsCount);
                            bw.Write((ushort)e.Salt.Length);
                            bw.Write(e.Salt, 0, e.Salt.Length);
                            bw.Write((ushort)e.EncryptedData.Length);
                            bw.Write(e.EncryptedData, 0, e.EncryptedData.Length);
                        }
                    }
                }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Tries the password on each record in turn, and the first record that decrypts and passes
        /// every check yields the media key and metadata. Policy-note and validity failures throw
        /// OfflineMediaException at once. Any other failure moves on to the next record, and if no
        /// record opens, PasswordInvalid is thrown.
        /// </summary>
        public OfflineMediaAccessInfo AccessOffline(Secret password,string[] acceptedPolicyIds)
        {
            if (this.IsEmpty == false)
            {
                Dictionary<string, bool> accepted = new Dictionary<string, bool>();
                // Accepted ids form a set, and null means none are accepted.
                foreach (string id in acceptedPolicyIds ?? new string[0])
                {
                    accepted[id] = true;
                }

                byte[] keyBytes = null;

                try
                {
                    int j=0;
                    using (Secret protKey = password.Copy().Unprotect())
                    {
                        keyBytes = new byte[protKey.Length];
                        for (int i = 0; i < protKey.Length; i += 2)
                        {
                            Char c = (char)(protKey[i] | protKey[i + 1] << 8);
                            if(c >= 'a' && c <= 'z')
                            {
                                c = (char)('A' + (c - 'a'));
                            }
                            if (c == 'o' || c == 'O')
                            {
                                c = '0';
                            }
                            if (c == 'i' || c == 'I' || c == 'L')
                            {
                                c = '1';
                            }
                            if (keySpace.IndexOf(c) != -1)
                            { 
                                keyBytes[j++] = (byte)c;
                                keyBytes[j++] = 0;
                            }
                        }

                        // Trims the buffer to the characters that were kept and zeroes the longer
                        // original.
                        if (j != keyBytes.Length)
                        {
                            byte[] tmp = new byte[j];
                            Array.Copy(keyBytes, tmp, tmp.Length);
                            Secret.Zeroize(keyBytes);
                            keyBytes = tmp;
                        }
                    }

                    foreach (InternalPasswordInfo d in this._passwords)
                    {

                        // Cloning keeps keyBytes intact for the next record.
                        PasswordDeriveBytes pdb = new PasswordDeriveBytes((byte[])keyBytes.Clone(), d.Salt, "SHA256", d.IterationsCount);

                        byte[] data = null;

                        try
                        {
                            byte[] skey = pdb.GetBytes(32);
                            using (SymmetricAlgorithm aes = CryptoFactory.CreateAES())
                            using (ICryptoTransform decryptor = aes.CreateDecryptor(skey, d.Salt))
                                data = decryptor.TransformFinalBlock(d.EncryptedData, 0, d.EncryptedData.Length);

                            Secret.Zeroize(skey);
                            using (HashAlgorithm sha = CryptoFactory.CreateSHA256())
                            {
                                // The last 32 bytes are the checksum the generator appended; a
                                // mismatch means a wrong password, and the exception is caught
                                // below so the next record is tried.
                                byte[] hash = sha.ComputeHash(data, 0, data.Length - 32);
                                for (int i = 0; i < 32; i++)
                                    if (data[data.Length - 32 + i] != hash[i])
                                        throw new ContainerCorruptedException();
                            }

                            using (BinaryReader br = new BinaryReader(new MemoryStream(data)))
                            {
                                OfflineMediaAccessInfo ai = new OfflineMediaAccessInfo();
                                byte[] bt = br.ReadBytes(br.ReadUInt16());
                                ai.Key = Secret.FromByteArray(bt).Protect();
                                Secret.Zeroize(bt);
                                ai.Restrictions = new string[br.ReadUInt16()];
                                for (int i = 0; i < ai.Restrictions.Length; i++)
                                    ai.Restrictions[i] = br.ReadString();

                                string[] policyNotes = new string[br.ReadUInt16()];
                                for (int i = 0; i < policyNotes.Length; ++i)
                                    policyNotes[i] = br.ReadString();

                                // Every note id sealed in the record must have been accepted;
                                // otherwise the ids and restrictions travel in the exception so
                                // the caller can present them.
                                foreach (string pni in policyNotes)
                                {
                                    if (accepted.ContainsKey(pni) == false)
                                    {
                                        throw new OfflineMediaException("Policy notes must be accepted.",CPFaultSubCode.PolicyNoteMustBeAccepted,
                                                                            policyNotes,ai.Restrictions);
                                    }
                                }

                                // Compared with the hash of the notes parsed from the clear
                                // header; a difference means those notes changed, and the record
                                // is skipped.
                                byte[] pnData = br.ReadBytes(32);
                                for (int i = 0; i < 32; ++i)
                                {
                                    if (pnData[i] != this._notesHash[i])
                                        throw new ContainerCorruptedException();
                                }

                                ai.Description = br.ReadString();

                                ai.Sensitivity = br.ReadInt32();

                                ai.ClassificationDisplayName = br.ReadString();

                                ai.CreatorInfo = this._offlineInfo.CreatorInfo;

                                ai.Id = this._mediaId;

                                // The first long is the notAfter value the constructor wrote
                                // first, so a past value means expired. The second is notBefore,
                                // so a future value means not yet valid, and -1 means no bound.
                                long lower = br.ReadInt64();
                                long upper = br.ReadInt64();
                                if (lower != -1 && DateTime.FromFileTimeUtc(lower) < DateTime.UtcNow)
                                    throw new OfflineMediaException("Package has expired.",CPFaultSubCode.Expired,policyNotes,ai.Restrictions);
                                if (upper != -1 && DateTime.FromFileTimeUtc(upper) > DateTime.UtcNow)
                                    throw new OfflineMediaException("Package is not yet valid.",CPFaultSubCode.NotYetValid,policyNotes,ai.Restrictions);
                                return ai;
                            }
                        }
                        catch (OfflineMediaException)
                        {
                            // Rethrown so policy and validity errors are not turned into a
                            // wrong-password result.
                            throw;
                        }
                        catch
                        {
                        }
                        finally
                        {
                            // Plaintext and the derivation object are cleared on every path,
                            // including success.
                            Secret.Zeroize(data);
                            if (pdb != null)
                                ((IDisposable)pdb).Dispose();
                        }
                    }
                }
                finally
                {
                    Secret.Zeroize(keyBytes);
                }
            }

            // Reached when the instance is empty or when no record opened.
            throw new OfflineMediaException("Invalid password", CPFaultSubCode.PasswordInvalid,null,null);
        }

        /// <summary>
        /// Returns copies of the plaintext passwords and their restrictions, so callers cannot
        /// alter stored state; only an instance built by the generating constructor yields any.
        /// </summary>
        public OfflineData GetOfflineData()
        {
            if (this.IsEmpty == true)
                return null;


            List<OfflinePassword> passwords = new List<OfflinePassword>();

            foreach (InternalPasswordInfo e in this._passwords)
            {
                if (e.Password != null && e.Password.Password != null)
                {
                        OfflinePassword p = new OfflinePassword();

                        if (e.Password.Restrictions != null)
                        {
                            p.Restrictions = new String[e.Password.Restrictions.Length];
                            Array.Copy(e.Password.Restrictions, p.Restrictions, p.Restrictions.Length);
                        }
                        p.Password = e.Password.Password.Copy();
                        p.PasswordDescription = e.Password.PasswordDescription;

                        passwords.Add(p);
                 }
            }

            return new OfflineData()
            {
                MediaDescription = _mediaDescription,
                NotAfterUtc = _notAfterUtc,
                NotBeforeUtc = _notBeforeUtc,
                Passwords = new ReadOnlyCollection<OfflinePassword>(passwords.ToArray())
            };
        }

        /// <summary>
        /// Claims only extension type 32 and parses it with the container's media id; other types
        /// return false.
        /// </summary>
        public bool ProcessExtension(IContainer container, TransactionHeader transactionHeader, Int16 extensionType, bool encrypted, byte[] data)
        {
            if (extensionType == ET_OfflineAccess)
            {
                this.readBinary(new OfflineMediaId() 
                { 
                    MediaGuid = container.SDXParameters.MediaId,
                    OrganizationId = container.SDXParameters.OrganizationId,
                    ServerName = container.SDXParameters.ServerName
                }, data);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stored as unencrypted metadata, so policy notes and records can be read before the
        /// container is opened; an empty instance adds nothing.
        /// </summary>
        public void AddExtensions(IContainer container)
        {
            if (this.IsEmpty == false)
                container.AddExtension(ET_OfflineAccess, this.ToArray(), ExtensionFlags.UnencryptedMetadata, CompressionAlgorithmId.SnappyCompression);
        }
    }
}
