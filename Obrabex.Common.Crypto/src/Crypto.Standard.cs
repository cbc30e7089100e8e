/*
 * Keeps a sorted, copy-on-write map from integer IDs to key entries whose values are protected
 * strings, and turns those strings into usable secrets on demand. The prefix of a value decides
 * how it is resolved. "wrap" values are decrypted with another entry's key, "cert#" values with an
 * installed certificate's private key, and other "prefix:rest" values by the unwrap providers;
 * anything else is read as an XML secret. Results are cached per ID until the entry changes or the
 * keychain is cleared. Encrypt and Sign put a one-byte header and the inverted key ID before their
 * output, so Decrypt and Verify can find the key from the blob and a tag. An entry can hand out
 * its key only once it belongs to a keychain.
 */
#region Using directives

using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;

#endregion

#pragma warning disable 1591    //ignore missing /// comments
#pragma warning disable 419     // ignore ambiguous comments referring to CryptoFactory etc.

namespace Obrabex.Common.Crypto
{
	/// <summary>
	/// Represents a single keychain entry: a protected key value with its ID, tags, description and options.
	/// </summary>
	/// <remarks>
	/// <para>Key entries can exist without an actual keying material,
	/// so in such case they just mark existence of a key on the other side.</para>
	/// </remarks>
	[Serializable]
	public sealed class KeychainEntry : IComparable<KeychainEntry>
	{
		/// <summary>
		/// Set only by the constructor that takes an owner, which Add and Clone use; entries built
		/// any other way have no owner, so GetKeyCopy() throws on them.
		/// </summary>
		readonly IKeychain		_owner;

		/// <summary>Numeric key ID. Keychains are relatively small (&lt;100 items) and IDs are expected to allow small non-negative numbers.</summary>
		public readonly int					Id;

        /// <summary>Protected (encrypted) key material. For format see <see cref="Keychain.DecryptKeyValue(string)"/>. May be null.</summary>
        /// <remarks>Do not try to decrypt the value from this field. Use <see cref="GetKeyCopy()"/></remarks>
        public readonly string 				Value;

		/// <summary>Array of unique case-insensitive tags. May be empty.</summary>
		public readonly string []			Tags;

        /// <summary>User-visible description, may be null.</summary>
        public readonly string				Description;

		/// <summary>Specifis key options</summary>
		public readonly KeychainEntryOptions Options;

		/// <summary>
		/// Serializer constructor
		/// </summary>
		public KeychainEntry()
		{
		}

		/// <summary>
		/// Creates an instance from the specified ID and packed value.
		/// </summary>
		/// <param name="id">ID</param>
		/// <param name="value">Protected value</param>
		/// <param name="tags">Tags</param>
		public KeychainEntry (int id, string value, string [] tags)
			: this (id, value, tags, null, KeychainEntryOptions.None)
		{
		}

		/// <summary>
		/// Creates an instance from the specified ID and packed value.
		/// </summary>
		/// <param name="id">ID</param>
		/// <param name="value">Protected value</param>
		/// <param name="tags">Tags</param>
		/// <param name="options">Options</param>
		public KeychainEntry (int id, string value, string [] tags, KeychainEntryOptions options)
: this (id, value, tags, null, options)
		{
		}

		/// <summary>
		/// Creates an instance from the specified ID and packed value.
		/// </summary>
		/// <param name="id">ID</param>
		/// <param name="value">Protected value</param>
		/// <param name="tags">Tags</param>
		/// <param name="description">User friendly description. May be null</param>
		public KeychainEntry (int id, string value, string [] tags, string description, KeychainEntryOptions options)
		{
			Id = id;
			// Tags are copied and sorted case-insensitively, and HasTag's binary search and the
			// position-by-position comparison in Equals both depend on that order. A null list
			// becomes an empty array, and duplicates are kept.
			if (tags != null)
			{
				Tags = new string [tags.Length];
				Array.Copy (tags, Tags, tags.Length);
				Array.Sort (Tags, StringComparer.OrdinalIgnoreCase);
			}
			else
				Tags = new string [0];
			
			Options = options;
			Value = value;
			Description = description;
		}
		
		/// <summary>
		/// Copies every field of the given entry and attaches it to the keychain, so GetKeyCopy()
		/// can ask the owner for the key by ID.
		/// </summary>
		public KeychainEntry (IKeychain owner, KeychainEntry parentEntry)
			: this (parentEntry.Id, parentEntry.Value, parentEntry.Tags, parentEntry.Description, parentEntry.Options)
		{
			_owner = owner;
		}
		
		public KeychainEntry Clone ()
		{
			// The inner entry has no owner; the outer copy reattaches the same owner, so the clone
			// keeps working inside its keychain.
			return new KeychainEntry (_owner, new KeychainEntry (Id, Value, Tags, Description, Options));
		}

		/// <summary>
		/// A handle to the container keychain.
		/// </summary>
		/// <remarks>Will be null, if the instance is not loaded as a part of the keychain.</remarks>
		public IKeychain Keychain { get { return _owner; } }

		/// <summary>
		/// Retrieves a copy of unwrapped key from the key entry.
		/// </summary>
		/// <returns>Unwrapped key as secure object.</returns>
		/// <exception cref="InvalidOperationException"><b>this</b> instance is not a part of a keychain, so it must be unwrapped first.</exception>
		public Secret GetKeyCopy ()
		{
			// Going through the owner by ID uses its cache and its chain of wrapping keys; the
			// caller must dispose the returned copy.
			if (_owner == null)
				throw new InvalidOperationException ("Key is available only within the keychain");
			return _owner.GetKeyCopy (Id);
		}

		/// <summary>
		/// Retrieves a copy of unwrapped key from the key value, using the specified
		/// keychain.
		/// </summary>
		/// <param name="kc">Keychain.</param>
		/// <returns>Unwrapped key as secure object.</returns>
		public Secret GetKeyCopy (IKeychain kc)
		{
			// Resolves this entry's own value through kc, which need not be the owner, so any
			// wrapping key named in the value must exist in kc.
			return kc.DecryptKeyValue (Value);
		}

		/// <summary>
		/// Determines if the key is tagged with the specified tag
		/// </summary>
		public bool HasTag (string tag)
		{
			// A null tag matches every entry, which is how Find and FindAll with a null tag cover
			// all keys. Otherwise the search relies on Tags having been sorted in the constructor
			// with the same comparer.
			return tag == null ? true : Array.BinarySearch (Tags, tag, StringComparer.OrdinalIgnoreCase) >= 0;
		}

		/// <inheritdoc/>
		public override string ToString ()
		{
			// Shows only the value's length and at most its first 40 characters followed by "...".
			// For example, a 60-character value prints as [60] plus 40 characters.
			return string.Format ("Key(Id:{0}, Tags:{{ {1} }}, Options:{2}, Value: [{3}] ''{4}')",
				Id, string.Join (";", Tags ?? new string [0]),
				Options,
				(Value ?? string.Empty).Length,
				(Value != null && Value.Length > 40)
					? Value.Substring (0, 40) + "..."
					: Value
			);
		}

		/// <summary>
		/// Splits comma or semicolon separated list of tags
		/// </summary>
		/// <param name="tagList">List of tags</param>
		/// <returns>Array of tags as produced by <see cref="String.Split(char[])"/> and then trimmed by&nbsp;<see cref="String.Trim()"/>.</returns>
		public static string [] SplitTags (string tagList)
		{
			// Null stays null, and the entry constructor turns that into an empty tag array.
			// Example: " a; b,,c " yields a, b and c, with the empty pieces dropped.
			if (tagList == null)
				return null;
			var l = new List<string> ();
			foreach (var t in tagList.Split (';', ','))
			{
				string s = t.Trim();
				if (!string.IsNullOrEmpty (s))
					l.Add (s);
			}
			return l.ToArray();
		}

		/// <summary>
		/// Creates an unwrappable key protected with the new key value.
		/// </summary>
		public static string CreateValue (Secret sourceSecret, KeychainEntry wrapWith)
		{
			// The wrapping key must come from a keychain, because encryption is delegated to its
			// owner by ID.
			if (wrapWith._owner == null)
				throw new ArgumentException ("Key must be from the keychain", "wrapWith");
			byte[] bytes;
			using (var newKey = sourceSecret.Copy().Unprotect())
			using (var encryptKey = wrapWith.GetKeyCopy().Unprotect()) {
				// Key wrap is used only when both the key being wrapped and the wrapping key are
				// 16, 24 or 32 bytes long; any other length falls back to plain AES encryption.
				// Either way the blob carries the matching header byte, so decryption needs no
				// extra hint.
				if ((newKey.Length == 16 || newKey.Length == 24 || newKey.Length == 32) &&
				    (encryptKey.Length == 16 || encryptKey.Length == 24 || encryptKey.Length == 32))
					bytes = wrapWith._owner.Encrypt (wrapWith.Id, newKey, KeychainEncryptOptions.KeyWrap);
				else
					bytes = wrapWith._owner.Encrypt (wrapWith.Id, newKey, KeychainEncryptOptions.None);
			}
			// Example: wrapping with entry 7 gives "wrap#7:" plus Base64 of the blob.
			// decryptKeyValue ignores the number in the prefix and reads the wrapping key ID from
			// the blob's header.
			return "wrap#" + wrapWith.Id.ToString() + ":" + Convert.ToBase64String(bytes);
		}

        /// <summary>Creates an plain-text key for storing in a compatible keychain.</summary>
        /// <param name="sourceSecret">Actual key data.</param>
        /// <returns>Plain-text key-data entry.</returns>
		public static string CreateValue (Secret sourceSecret, SecretProtection protection)
		{
			// Produces the secret's own XML form; decryptKeyValue falls back to parsing a value as
			// XML when no prefixed form claims it.
			using (var newKey = sourceSecret.Copy().Protect (protection)) {
				return newKey.ToXmlString();
			}
		}

		public static string CreateValue (Secret sourceSecret, X509Certificate2 encryptTo)
		{
			// Only RSA certificates are accepted, because the key is encrypted with RSA-OAEP
			// through the certificate's public key.
			using (var rsa = encryptTo.GetRSAPublicKey())
				if (rsa == null)
					throw new NotSupportedException ("Only RSA certificates are supported");
			using (var newKey = sourceSecret.Copy().Unprotect()) {
				// The plain key bytes are zeroized in finally whether or not encryption succeeds.
				// The result has the form "cert#<thumbprint>:<Base64>" and can be read back only
				// where a certificate with that thumbprint and its private key is installed.
				var plainKey = newKey.ToArray();
				try {
					return "cert#"
						+ encryptTo.Thumbprint + ":"
						+ Convert.ToBase64String(X509Helper.EncryptOAEP(encryptTo, plainKey));
				} finally {
					Secret.Zeroize (plainKey);
				}
			}
		}

		/// <summary>
		/// Compares by value over ID, value, description, options and tags; the owning keychain is
		/// not compared. Tag arrays are compared position by position, which works because both
		/// arrays are sorted case-insensitively.
		/// </summary>
		public override bool Equals (object obj)
		{
			var t = obj as KeychainEntry;
			if (t == null)
				return false;
			if (Id != t.Id || Value != t.Value || Description != t.Description || Options != t.Options)
				return false;
			if (Tags.Length != t.Tags.Length)
				return false;
			for (int i = 0; i < Tags.Length; ++i)
			{
				if (!Tags [i].Equals (t.Tags [i], StringComparison.OrdinalIgnoreCase))
					return false;
			}
			return true;
		}

		public override int GetHashCode ()
		{
			// Uses only ID and value, which Equals requires to match, so equal entries hash alike.
			return Id + (Value ?? string.Empty).GetHashCode();
		}

		/// <summary>
		/// The reference check comes first, so two nulls compare equal without calling Equals.
		/// </summary>
		public static bool operator == (KeychainEntry a, KeychainEntry b)
		{
			if (object.ReferenceEquals (a, b))
				return true;
			if (object.ReferenceEquals (a, null) || object.ReferenceEquals (b, null))
				return false;
			return a.Equals (b);
		}

		public static bool operator != (KeychainEntry a, KeychainEntry b)
		{
			return !(a == b);
		}

        /// <summary>
        /// Compares keys for sorting
        /// </summary>
		public Int32 CompareTo (KeychainEntry other)
		{
			// Sorting is by ID only, and null sorts before any entry.
			if (other == null)
				return 1;
			return Id - other.Id;
		}
	}

	/// <summary>
	/// Stores encrypted cryptographic keys, each tagged with unique ID number for reference.
	/// </summary>
	/// <remarks>
	/// <para>Keychain need to share keys as ASCII strings that can be stored and transported
	/// in plain text, such as environment variables, command-line arguments and configuration
	/// settings. This is a very simple key-value storage with a built-in hierarchical
	/// key encryption. XML is the primary serialization format.</para>
	/// </remarks>
	[Serializable]
	public sealed class Keychain : IKeychain, ICollection<KeychainEntry>, IDisposable,
	IDeserializationCallback, System.Xml.Serialization.IXmlSerializable
	{
        /// <summary>
        /// Per-instance provider, tried before the shared static one in decryptKeyValue.
        /// </summary>
        private IKeychainUnwrapProvider _keyProvider;
        /// <summary>
        /// Static, so one assignment affects every keychain in the process.
        /// </summary>
        static IKeychainUnwrapProvider  s_defaultKeyProvider;

		/// <summary>
		/// Header bytes that open signatures and encrypted blobs; decryptKeyValue also uses the two
		/// AES ones to check a wrapped value.
		/// </summary>
		public const byte Hdr_Hmac256 = 242;
		public const byte Hdr_AesEncrypt = 243;
		public const byte Hdr_AesKeyWrap = 244;
		public const byte Hdr_Hmac256Nonce16 = 245;

		public Keychain ()
		{
		}

		public Keychain (params KeychainEntry [] entries)
		{
			if (entries != null) {
				foreach (var e in entries)
					Add (e);
			}
		}

		public Keychain (IEnumerable<KeychainEntry> entries)
		{
			if (entries != null) {
				foreach (var e in entries)
					Add (e);
			}
		}

		public Keychain (IEnumerable<KeychainEntry> entries, bool readOnly)
		{
			if (entries != null) {
				foreach (var e in entries)
					Add (e);
			}
			// Entries are added before the flag is set, because Add throws once the keychain is
			// read-only.
			_readOnly = readOnly;
		}

		public void Dispose()
		{
			// Calls the private clear directly, so disposing also empties a read-only keychain and
			// disposes every cached secret.
			clear();
		}

		public override string ToString ()
		{
			// Entries print in ascending ID order through KeychainEntry.ToString, which shortens
			// long values.
			var sb = new StringBuilder("Keychain (" + Count.ToString() + " entries)" + Environment.NewLine + "{" + Environment.NewLine);
			foreach (var kp in _entries)
				sb.AppendLine("  " + kp.Value);
			sb.AppendLine("}");
			return sb.ToString();
		}

		
		#region IDeserializationCallback member

		void IDeserializationCallback.OnDeserialization (object sender)
		{
			// The cache is marked NonSerialized, so it is null after binary deserialization and is
			// recreated empty here; keys are decrypted again on first use.
			_decrypted = new Dictionary<int, Secret>();
		}

		#endregion

		#region Key entry manipulation methods

		/// <summary>
		/// Returns the maximum ID found in the keychain. Allows to create new unique keys easily.
		/// </summary>
		public int GetMaxKeyId ()
		{
			// On an empty keychain this returns Int32.MinValue, so a caller that computes the next
			// ID as max + 1 must handle that case.
			int id = Int32.MinValue;
			foreach (var k in _entries.Keys) {
				if (k > id)
					id = k;
			}
			return id;
		}

		public void AddRange (IEnumerable<KeychainEntry> entries)
		{
			if (entries != null) {
				foreach (var e in entries)
					Add (e);
			}
		}

		public void Add (KeychainEntry keyEntry)
		{
			if (keyEntry == null)
				throw new ArgumentNullException ("keyEntry");
			if (_readOnly)
				throw new InvalidOperationException ("Keychain is readonly");
			// Copy-on-write: a new dictionary replaces the old one in one atomic swap, so lookups
			// and enumerations already running over the old dictionary are unaffected. An existing
			// entry with the same ID is replaced, and the stored entry is a copy owned by this
			// keychain.
			var entries = new SortedDictionary<int, KeychainEntry> (_entries);
			entries.Remove (keyEntry.Id);
			entries.Add (keyEntry.Id, new KeychainEntry (this, keyEntry));
			Interlocked.Exchange (ref _entries, entries);
			// The cached secret for this ID is dropped after the swap, so a replaced entry is
			// never served with the old key material.
			lock (_decrypted)
				_decrypted.Remove (keyEntry.Id);
		}

        /// <summary>
        /// The default provider is used to unwrap passphrase-protected key values
        /// when the instance provider does not unwrap them.
        /// </summary>
        /// <remarks>If the instance needs particular unwrap, use <see cref="Keychain.UnwrapProvider"/>.</remarks>
        public static IKeychainUnwrapProvider DefaultUnwrapProvider
        {
            get { return s_defaultKeyProvider; }
            set { s_defaultKeyProvider = value; }
        }

        /// <summary>
        /// The keychain passphrase provider for current instance may be used to access
        /// the password-protected keys. If null, the keychain uses <see cref="Keychain.DefaultUnwrapProvider"/>.
        /// </summary>
        public IKeychainUnwrapProvider UnwrapProvider
        {
            get { return _keyProvider; }
            set { _keyProvider = value; }
        }

		/// <summary>
		/// Decrypts, encrypt and evaluates the contents of the key.
		/// </summary>
		/// <param name="keyValue">See <see cref="Keychain.DecryptKeyValue"/> for formatting info.</param>
		/// <returns>Decrypted contents as a secure object or <c>null</c>, if
		/// the value format is invalid.</returns>
		/// <exception cref="InvalidOperationException">The value format indicates wrapped key and
		/// Keychain cannot resolve the key (the key chain is broken or external key is missing).</exception>
		public Secret DecryptKeyValue (string keyValue)
		{
			// Starts with an empty path, which records the IDs being unwrapped so that a cycle of
			// wrapping keys can be detected.
			return decryptKeyValue (keyValue, new List <int> ());
		}

		/// <summary>
		/// Creates a copy of the specified key value. The caller is responsible
		/// for disposing the result.
		/// </summary>
		/// <param name="keyId">Key ID.</param>
		/// <returns>Secure object containing the key.</returns>
		/// <exception cref="KeyNotFoundException"><paramref name="keyId"/> is not found in the keychain.</exception>
		public Secret GetKeyCopy (int keyId)
		{
			// getKey returns the cached instance itself; copying keeps the cached secret alive
			// when the caller disposes the result.
			return getKey (keyId).Copy ();
		}


		/// <summary>
		/// Finds entry with the specified ID.
		/// </summary>
		/// <param name="keyId">Key ID</param>
		/// <returns><see cref="KeychainEntry"/> instance or <c>null</c>, if entry was not found by ID.</returns>
		public KeychainEntry Find (int keyId)
		{
			// Reads the current dictionary without locking; a published dictionary is never
			// mutated, because every change swaps in a new one.
			KeychainEntry s;
			_entries.TryGetValue (keyId, out s);
			return s;
		}

		/// <summary>
		/// Finds the key with the specified ID.
		/// </summary>
		/// <exception cref="KeyNotFoundException">Key cannot be found in the container.</exception>
		public KeychainEntry Get (int keyId)
		{
			// The dictionary's own exception is replaced by one that names the missing ID.
			try {
				return _entries [keyId];
			} catch (KeyNotFoundException) {
				throw new KeyNotFoundException ("Key with ID=" + keyId.ToString() + " is not in the keychain");
			}
		}

		/// <summary>
		/// Finds the key with the specified tag.
		/// </summary>
		/// <param name="tag">Tag.</param>
		/// <param name="options">Not used; the key is looked up without an option filter.</param>
		/// <returns><see cref="KeychainEntry"/> with the specified tag.</returns>
		/// <exception cref="KeyNotFoundException">Key cannot be found in the container.</exception>
		public KeychainEntry Get (string tag, KeychainEntryOptions options)
		{
			// Looks up through Find with no option filter, so the returned entry follows Find's
			// rule of preferring a default key.
			KeychainEntry s = Find (tag, KeychainEntryOptions.None);
			if (s == null)
				throw new KeyNotFoundException ("Key with tag '" + tag + "' is not in the keychain");
			return s;
		}

		/// <summary>
		/// Creates a keyring object for handling key roll-overs.
		/// </summary>
		public IKeyring CreateKeyring (string tag)
		{
			// Called only for its exception, so no keyring is created for a tag that no key
			// carries.
			Get (tag, KeychainEntryOptions.None);
			return new Keyring (this, tag);
		}


		/// <summary>
		/// Finds the first key matching all of the specified search criteria
		/// </summary>
		/// <remarks>If there is a default key, it takes priority to other matching keys.
		/// Each tag search is case-insensitive. If there are multiple
		/// non-default keys matching the criteria, the last one is returned.</remarks>
		/// <param name="tag">Tag to match.</param>
		/// <param name="options">Filter out keys which do not have one of the specified options.</param>
		public KeychainEntry Find (string tag, KeychainEntryOptions options)
		{
			// Entries are visited in ascending ID order, and a match replaces the current pick
			// unless the pick is a default key and the match is not. Example with IDs 1, 2 and 3
			// all tagged: if only 1 is Default, 1 is kept; with no default, 3 wins; if 1 and 3 are
			// Default, 3 wins. Options of None match every entry.
			KeychainEntry selected = null;
			foreach (var kp in _entries) {
				if ((kp.Value.Options & options) == options
						&& kp.Value.HasTag (tag)) {
					if (selected == null
							|| (selected.Options & KeychainEntryOptions.Default) == 0
							|| (kp.Value.Options & KeychainEntryOptions.Default) != 0) {
						selected = kp.Value;
					}
				}
			}
			return selected;
		}

		/// <summary>
		/// Clears the keychain in memory
		/// </summary>
		/// <exception cref="InvalidOperationException">Keychain is marked read-only.</exception>
		public void Clear ()
		{
			if (_readOnly)
				throw new InvalidOperationException("Keychain is readonly");
			clear();
		}


		/// <summary>
		/// Determines whether a key is present in the keychain.
		/// </summary>
		/// <param name="item">Key to check</param>
		/// <returns>results</returns>
		public bool Contains (KeychainEntry item)
		{
			// Uses value equality from KeychainEntry.Equals, so an equal copy counts as contained.
			return _entries.ContainsValue (item);
		}


		/// <summary>
		/// Copies the keychain to the other array
		/// </summary>
		/// <param name="array">Target</param>
		/// <param name="arrayIndex">Starting index.</param>
		public void CopyTo (KeychainEntry [] array, int arrayIndex)
		{
			// Copies in ascending ID order.
			_entries.Values.CopyTo (array, arrayIndex);
		}


		/// <summary>
		/// Gets the number of keys in the keychain.
		/// </summary>
		public int Count { get { return _entries.Count; } }

		/// <summary>
		/// Is the keychain read-only
		/// </summary>
		public bool IsReadOnly
		{
			get { return _readOnly; }
		}


		/// <summary>
		/// Removes the whole key entry.
		/// </summary>
		/// <param name="item">The key entry to remove.</param>
		/// <returns><c>true</c>, when the key has been successfully removed,
		/// <c>false</c>, when the specified key is not present in the array.</returns>
		/// <exception cref="InvalidOperationException">Keychain is marked read-only.</exception>
		public bool Remove (KeychainEntry item)
		{
			if (_readOnly)
				throw new InvalidOperationException("Keychain is readonly");
			KeychainEntry t;
			// An entry is removed only when the stored entry with that ID equals the given one in
			// every compared field; a different entry under the same ID stays.
			if (!_entries.TryGetValue (item.Id, out t))
				return false;
			if (!t.Equals (item))
				return false;
			return Remove (item.Id);
		}


		/// <summary>
		/// Returns an enumerator
		/// </summary>
		public IEnumerator<KeychainEntry> GetEnumerator ()
		{
			// Enumerates the current dictionary, which later changes replace rather than modify,
			// so this enumerator is not disturbed.
			return _entries.Values.GetEnumerator();
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
		{
			return _entries.Values.GetEnumerator();
		}

		/// <summary>
		/// Returns enumerator for all keys tagged for the specified tag. For details
		/// on <paramref name="options"/> see <see cref="Keychain.Find"/>.
		/// </summary>
		public IEnumerable<KeychainEntry> FindAll (string tag, KeychainEntryOptions options)
		{
			// The first result is Find's pick, which honors options. The rest are every other
			// entry with the tag, without the options filter, highest ID first. If nothing passes
			// Find, the sequence is empty.
			var defaultEntry = this.Find (tag, options);
			if (defaultEntry != null) {
				yield return defaultEntry;
				var entries = new List <KeyValuePair<int, KeychainEntry>> ();
				foreach (var kp in _entries) {
					// != uses value equality, so only the entry already yielded is skipped.
					if (kp.Value.HasTag (tag) && (defaultEntry != kp.Value))
						entries.Add (kp);
				}
				foreach (var kp in entries.OrderByDescending (x => x.Key))
					yield return kp.Value;
			}
		}

		/// <summary>
		/// Removes an entry by ID.
		/// </summary>
		/// <param name="key">Entry ID</param>
		/// <returns>true, if entry has been removed, false, when an entry by the specified ID was not found.</returns>
		/// <exception cref="InvalidOperationException">Keychain is marked read-only.</exception>
		public bool Remove (int key)
		{
			if (_readOnly)
				throw new InvalidOperationException("Keychain is readonly");
			KeychainEntry t;
			if (!_entries.TryGetValue (key, out t))
				return false;
			// Same copy-and-swap as Add; the cached secret is removed from the cache after the
			// swap.
			var entries = new SortedDictionary<int, KeychainEntry> (_entries);
			entries.Remove (key);
			Interlocked.Exchange (ref _entries, entries);

			lock (_decrypted)
				_decrypted.Remove (key);
			return true;
		}

		#endregion

		#region Cryptographic methods

        /// <summary>
        /// Protects the specified data for storage or transit. Unless
        /// <see cref="KeychainEncryptOptions.NoHeader"/> is specified, the result starts with a
        /// one-byte header (<see cref="Hdr_AesEncrypt"/> or <see cref="Hdr_AesKeyWrap"/>),
        /// followed by the bitwise inverted key ID (<c>~keyId</c>, 4 bytes) and the protected data.
        /// Key wrap is used when <see cref="KeychainEncryptOptions.KeyWrap"/> is specified.
        /// </summary>
        /// <param name="key">Key to encrypt.</param>
        /// <param name="keyId">Unique key ID.</param>
        /// <param name="plainTextData">Data to protect</param>
        /// <param name="encryptOptions">Encryption options</param>
        /// <returns>A protected data blob, or <c>null</c> if <paramref name="plainTextData"/> is <c>null</c>.</returns>
        /// <exception cref="System.Security.Cryptography.CryptographicException">Crypto methods failed</exception>
        public static byte[] Encrypt(Secret key, int keyId, Secret plainTextData, KeychainEncryptOptions encryptOptions)
        {
            // Null input returns null rather than throwing.
            if (plainTextData == null)
                return null;
            using (var plainTextSecret = plainTextData.Copy())
            {
                // Protects a copy, so the caller's secret keeps its own protection.
                plainTextSecret.Protect((encryptOptions & KeychainEncryptOptions.KeyWrap) != 0 ? SecretProtection.aesKeyWrap : SecretProtection.aesEncrypt, key);
                if ((encryptOptions & KeychainEncryptOptions.NoHeader) != 0)
                    return plainTextSecret.ToArray();
                // Layout: header byte, then ~keyId as four bytes in BitConverter order, then the
                // protected bytes. Example: key ID 3 is stored as ~3 = -4, and a 32-byte protected
                // payload makes a 37-byte blob.
                var protectedBlob = new byte[plainTextSecret.Length + 5];
                // The header follows the protection that was actually applied.
                protectedBlob[0] = plainTextSecret.Protection == SecretProtection.aesEncrypt ? Hdr_AesEncrypt : Hdr_AesKeyWrap;
                var hdrKeyId = BitConverter.GetBytes(~keyId);
                Array.Copy (hdrKeyId, 0, protectedBlob, 1, hdrKeyId.Length);
                plainTextSecret.ToArray().CopyTo(protectedBlob, 5);
                return protectedBlob;
            }
        }


		/// <summary>
		/// Protects the specified data for storage or transit (using <see cref="Keychain.Encrypt (Secret, int, Secret, KeychainEncryptOptions)"/>).
		/// </summary>
		/// <param name="keyId">Key ID</param>
		/// <param name="plainTextData">Data to protect</param>
		/// <param name="encryptOptions">Encryption options
		/// </param>
		/// <exception cref="KeyNotFoundException">Keychain does not contain the key with the spcified ID.</exception>
		public byte [] Encrypt (int keyId, Secret plainTextData, KeychainEncryptOptions encryptOptions)
		{
			// The key is fetched by ID, unwrapped if needed, and the same ID goes into the header.
			return Encrypt (getKey (keyId), keyId, plainTextData, encryptOptions);
		}

		/// <summary>
		/// Decrypts the specified data. The header must contain appropriate information to
		/// decrypt the data blob.
		/// </summary>
		/// <param name="key">Key to use for encryption.</param>
		/// <param name="encryptedData">Encrypted data to decrypt.</param>
		/// <param name="offset">Offset to the first character in encrypted data.</param>
		/// <param name="count">Number of characters to decrypt.</param>
        /// <remarks>See <see cref="Keychain.Encrypt"/> for an explanation of binary structure and cryptographic transforms.</remarks>
		/// <exception cref="System.Security.Cryptography.CryptographicException">The encrypted data is too short to contain properly encrypted
		/// data or the data hasn't been encrypted.</exception>
		public static Secret Decrypt (Secret key, byte[] encryptedData, int offset, int count)
		{
			// Null gives null and a zero count gives an empty secret; any other count shorter than
			// the five header bytes is rejected.
			if (encryptedData == null)
				return null;
			if (count == 0)
				return new Secret (0);
			if (count < 5)
				throw new System.Security.Cryptography.CryptographicException (unchecked ((int)0x80090005));
			Secret protectedKey;
			// For the two AES headers the four key ID bytes are skipped without being checked, so
			// the caller must supply the right key. Any other first byte is taken directly as a
			// SecretProtection value, and the payload starts right after that single byte.
			if (encryptedData[offset] == Hdr_AesEncrypt)
			{
				using (var encryptedKey = Secret.FromByteArray (encryptedData, offset + 5, count - 5, SecretProtection.aesEncrypt)) {
					// Unprotects a copy with the key, then reprotects it with the default
					// protection of Protect() before returning it.
					protectedKey = encryptedKey.Copy().Unprotect (key).Protect();
				}
			}
			else if (encryptedData[offset] == Hdr_AesKeyWrap)
			{
				using (var encryptedKey = Secret.FromByteArray (encryptedData, offset + 5, count - 5, SecretProtection.aesKeyWrap)) {
					protectedKey = encryptedKey.Copy().Unprotect (key).Protect();
				}
			}
			else
			{
				using (var encryptedKey = Secret.FromByteArray (encryptedData, offset + 1, count - 1, (SecretProtection)encryptedData[offset])) {
					protectedKey = encryptedKey.Copy().Unprotect (key).Protect();
				}
			}
			return protectedKey;
		}

		/// <summary>
		/// Decrypts the specified data (see <see cref="Keychain.Decrypt"/> for description).
		/// </summary>
		/// <param name="keyId">Key to use for encryption.</param>
		/// <param name="encryptedData">Encrypted data to decrypt.</param>
		/// <param name="offset">Offset to the first character in encrypted data.</param>
		/// <param name="count">Number of characters to decrypt.</param>
        /// <remarks>See <see cref="Keychain.Encrypt"/> for an explanation of binary structure and cryptographic transforms.</remarks>
		/// <exception cref="KeyNotFoundException">Keychain does not contain the key with the spcified ID.</exception>
		/// <exception cref="System.Security.Cryptography.CryptographicException">The encrypted data is too short to contain properly encrypted
		/// data or the data hasn't been encrypted.</exception>
		public Secret Decrypt (int keyId, byte[] encryptedData, int offset, int count)
		{
			return Decrypt (getKey (keyId), encryptedData, offset, count);
		}

		/// <summary>
		/// Decrypts the specified data by information from protected blob. The method will attempt to find a key
		/// with the specified ID and tag. If the blob carries no key ID,
		/// it will attempt to find the legacy key with the specified tag.
		/// </summary>
		/// <param name="tag">Key tag.</param>
		/// <param name="encryptedData">Encrypted data to decrypt.</param>
		/// <param name="offset">Offset to the first character in encrypted data.</param>
		/// <param name="count">Number of characters to decrypt.</param>
        /// <remarks>See <see cref="Keychain.Encrypt"/> for an explanation of binary structure and cryptographic transforms.</remarks>
		/// <exception cref="KeyNotFoundException">Keychain does not contain the key with the spcified ID.</exception>
		/// <exception cref="System.Security.Cryptography.CryptographicException">The encrypted data is too short to contain properly encrypted
		/// data or the data hasn't been encrypted.</exception>
		public Secret Decrypt (string tag, byte[] encryptedData, int offset, int count)
		{
			// Same null, empty and length rules as the static Decrypt.
			if (encryptedData == null)
				return null;
			if (count == 0)
				return new Secret (0);
			if (count < 5)
				throw new System.Security.Cryptography.CryptographicException(unchecked((int)0x80090005));
			KeychainEntry selected;
			// Blobs with an AES header name their key. ~ undoes the inversion done by Encrypt, so
			// a stored -4 gives ID 3, and Get throws when that ID is missing.
			if (encryptedData[offset] == Hdr_AesKeyWrap || encryptedData[offset] == Hdr_AesEncrypt)
			{
				var keyId = ~BitConverter.ToInt32 (encryptedData, offset + 1);
				selected = Get (keyId);
			}
			else
			{
				// For headerless legacy blobs, a Legacy key with the tag is preferred, then any
				// key with the tag.
				selected = Find (tag, KeychainEntryOptions.Legacy);
				if (selected == null)
				    selected =  Find (tag, KeychainEntryOptions.None);
				if (selected == null)
					throw new KeyNotFoundException("Key with tag '" + tag + "' not found");
			}
			// Even a key named by the header must carry the tag, so a blob is never decrypted
			// under a tag its key lacks.
			if (!selected.HasTag (tag))
				throw new InvalidOperationException("Key #" + selected.Id.ToString() + " is not tagged with " + tag);
			return Decrypt (selected.Id, encryptedData, offset, count);
		}

        /// <summary>
        /// Signs the data with the given private key (HMAC-SHA256).
        /// </summary>
        /// <param name="key">Key to use for signing.</param>
        /// <param name="keyId">Key Id</param>
        /// <param name="data">Data to sign.</param>
        /// <param name="offset">Offset in the data to start from.</param>
        /// <param name="count">Count of bytes to sign.</param>
        /// <param name="signOptions">Bitwise signing options</param>
        /// <returns>Calculated signature.</returns>
		public static byte[] Sign(Secret key, int keyId, byte[] data, int offset, int count, KeychainSignOptions signOptions)
		{
			using (var hmac = CryptoFactory.CreateHMACSHA256())
			using (var hmacKey = key.Copy().Unprotect())
			{
				var hmacKeyBytes = hmacKey.ToArray();
				try
				{
					hmac.Key = hmacKeyBytes;

					// The header is on by default. The nonce is used only together with the
					// header, because a headerless signature has no place to carry it.
					var prependProfileHeader = (signOptions & KeychainSignOptions.NoHeader) == 0;
					var nonce = prependProfileHeader && (signOptions & KeychainSignOptions.WithNonce) != 0 ? new byte[16] : null;
					byte[] hashSequence;
					if (nonce == null)
						hashSequence = hmac.ComputeHash(data, offset, count);
					else
					{
						// The random 16-byte nonce is hashed before the data, so the MAC covers
						// the nonce followed by the data.
						CryptoFactory.Random.GetBytes(nonce);
						hmac.TransformBlock(nonce, 0, nonce.Length, nonce, 0);
						hmac.TransformFinalBlock(data, offset, count);
						hashSequence = hmac.Hash;
					}

					// Output sizes: 32 bytes with NoHeader, 37 with the header, and 53 with header
					// and nonce (1 header byte, 4 key ID bytes, 16 nonce bytes, 32 MAC bytes).
					var profileHeader = prependProfileHeader ? 5 + ((nonce != null) ? nonce.Length : 0) : 0;
					var allData = new byte[hashSequence.Length + profileHeader];
					if (prependProfileHeader)
					{
						allData[0] = (nonce != null) ? Hdr_Hmac256Nonce16 : Hdr_Hmac256;
						var hdrKeyId = BitConverter.GetBytes(~keyId);
						Array.Copy(hdrKeyId, 0, allData, 1, hdrKeyId.Length);
					}
					if (nonce != null)
						Array.Copy(nonce, 0, allData, 5, nonce.Length);
					Array.Copy(hashSequence, 0, allData, profileHeader, hashSequence.Length);
					return allData;
				}
				finally
				{
					// The HMAC key bytes are zeroized whether or not signing succeeds.
					Secret.Zeroize(hmacKeyBytes);
				}
			}
		}

		/// <summary>
		/// Signs the data with the given private key (HMAC-SHA256).
		/// </summary>
		/// <param name="keyId">Key to use for signing.</param>
		/// <param name="data">Data to sign.</param>
		/// <param name="offset">Offset in the data to start from.</param>
		/// <param name="count">Count of bytes to sign.</param>
		/// <param name="signOptions">Bitwise signing options</param>
		/// <returns>Calculated signature.</returns>
		public byte [] Sign (int keyId, byte [] data, int offset, int count, KeychainSignOptions signOptions)
		{
			return Sign (getKey (keyId), keyId, data, offset, count, signOptions);
		}

        /// <summary>
        /// Verifies the data (HMAC-SHA256).
        /// </summary>
        /// <param name="key">Key.</param>
        /// <param name="keyId">Key ID.</param>
        /// <param name="data">Data.</param>
        /// <param name="offset">Offset</param>
        /// <param name="count">Count.</param>
        /// <param name="signature">Signature.</param>
        public static bool Verify (Secret key, int keyId, byte [] data, int offset, int count, byte [] signature)
		{
			// Anything shorter than an HMAC-SHA256 value is rejected outright.
			if (key == null || data == null || signature == null || signature.Length < 32)
				return false;
			using (var hmacsha256 = CryptoFactory.CreateHMACSHA256()) {
				var hashSize = hmacsha256.HashSize / 8;
				// A signature exactly one hash long is treated as headerless; otherwise a
				// five-byte header is assumed.
				var standardSha1Size = signature.Length == hashSize;
				using (var hmacKey = key.Copy().Unprotect())
				{
					var hmacKeyBytes = hmacKey.ToArray();
					try
					{
						hmacsha256.Key = hmacKeyBytes;
						byte[] expectedSig;
						var headerSize = standardSha1Size ? 0 : 5;
						// For the nonce form the length must be 53, and the 16 bytes after the
						// header are hashed before the data, as Sign does. Every other headered
						// form must be 37 bytes.
						if (!standardSha1Size && signature[0] == Hdr_Hmac256Nonce16)
						{
							if (signature.Length != 53)
								return false;
							hmacsha256.TransformBlock(signature, headerSize, 16, signature, headerSize);
							hmacsha256.TransformFinalBlock(data, offset, count);
							expectedSig = hmacsha256.Hash;
							headerSize += 16;
						}
						else
						{
							if (signature.Length != (32 + headerSize))
								return false;
							expectedSig = hmacsha256.ComputeHash(data, offset, count);
						}
						// Differences from every byte are ORed together before the result is
						// decided, so the loop always runs over all 32 bytes, even after a
						// mismatch.
						var sc = 0;
						for (var i = 0; i < expectedSig.Length; ++i)
							sc |= expectedSig[i] ^ signature[i + headerSize];
						return sc == 0;
					}
					finally
					{
						Secret.Zeroize(hmacKeyBytes);
					}
				}
			}
		}

		/// <summary>
		/// Verifies the signature (HMAC-SHA256).
		/// </summary>
		/// <param name="keyId">Key ID.</param>
		/// <param name="data">Data.</param>
		/// <param name="offset">Offset.</param>
		/// <param name="count">Count.</param>
		/// <param name="signature">Signature.</param>
		public bool Verify (int keyId, byte [] data, int offset, int count, byte [] signature)
		{
			// The key is fetched by ID, unwrapped if needed, and passed to the static Verify.
			return Verify (getKey (keyId), keyId, data, offset, count, signature);
		}

		private static bool TryGetKeyIdFromSignature(byte[] data, byte[] signature, out int keyId)
		{
			keyId = 0;
			// Only two headered forms yield an ID: 37 bytes starting with Hdr_Hmac256, or 53 bytes
			// starting with Hdr_Hmac256Nonce16. The ID is the inverse of the four bytes after the
			// header, and the data argument is not used.
			if (signature.Length == 5 + 32 && signature[0] == Hdr_Hmac256)
				keyId = ~BitConverter.ToInt32(signature, 1);
			else if (signature.Length == 5 + 16 + 32 && signature[0] == Hdr_Hmac256Nonce16)
				keyId = ~BitConverter.ToInt32(signature, 1);
			else
				return false;
			return true;
		}

		/// <summary>
		/// Verifies the signature.
		/// </summary>
		/// <param name="tag">Tag to use when <i>legacy</i> key detected in the signature.</param>
		/// <param name="data">Data.</param>
		/// <param name="offset">Offset to the beginning.</param>
		/// <param name="count">Count of bytes.</param>
		/// <param name="signature">Signature.</param>
		public bool Verify (string tag, byte [] data, int offset, int count, byte [] signature)
		{
			if (data == null || signature == null)
				return false;
			KeychainEntry selected;
			// Headerless signatures of 32 or 20 bytes are checked against the Legacy key with the
			// tag; all other lengths must carry a key ID header.
			if (signature.Length == 32 || signature.Length == 20)
				selected = Find (tag, KeychainEntryOptions.Legacy);
			else if (TryGetKeyIdFromSignature(data, signature, out var keyId))
				selected = Find (keyId);
			else
				return false;
			// An unknown ID, or a key without the tag, gives false instead of an exception.
			if (selected == null || !selected.HasTag (tag))
				return false;
			return this.Verify (selected.Id, data, offset, count, signature);
		}

		#endregion

		#region Internal implementation

		/// <summary>
		/// Cache of unwrapped keys by ID, guarded by locking the dictionary itself. The cached
		/// secrets belong to the keychain and are disposed in clear.
		/// </summary>
		[NonSerialized]
		Dictionary<int, Secret> _decrypted = new Dictionary<int, Secret>();
		/// <summary>
		/// Replaced as a whole through Interlocked.Exchange on every change, and otherwise only
		/// read.
		/// </summary>
		SortedDictionary<int, KeychainEntry> _entries = new SortedDictionary<int, KeychainEntry>();
		/// <summary>
		/// Blocks Add, Remove and Clear; set by the constructor or by ReadXml.
		/// </summary>
		bool _readOnly;

		private Secret getKey (int id)
		{
			return getKey (id, new List<int>());
		}

		private Secret decryptKeyValue(string keyValue, List<int> path)
		{
			if (keyValue == null)
				return null;
			// Whitespace anywhere is removed, so values split across lines in configuration still
			// parse.
			if (keyValue.IndexOfAny(new char[] { ' ', '\n', '\t', '\r' }) != -1)
				keyValue = System.Text.RegularExpressions.Regex.Replace(keyValue, @"\s", "");

			// A leading "@@@" is dropped before the value is inspected.
			if (keyValue.StartsWith("@@@"))
				keyValue = keyValue.Substring(3);

			// A value without ':' is read only as an XML secret and returned under process
			// protection.
			var divLocation = keyValue.IndexOf(':');
			if (divLocation == -1)
				return Secret.FromXmlString(keyValue)?.Protect(SecretProtection.process);
			Secret unwrappedKey = null;
			try
			{
				if (keyValue.StartsWith("wrap:", StringComparison.OrdinalIgnoreCase) ||
				    keyValue.StartsWith("wrap#", StringComparison.OrdinalIgnoreCase))
				{
					// Example: for "wrap#7:<Base64>" the text after the colon is decoded. Its
					// first byte must be an AES header, and the next four bytes hold ~ID of the
					// wrapping key.
					var data = Convert.FromBase64String(keyValue.Substring(divLocation + 1));
					if (data[0] != Hdr_AesEncrypt && data[0] != Hdr_AesKeyWrap)
						throw new InvalidOperationException("Unexpected key wrap");
					var encKey = ~BitConverter.ToInt32(data, 1);
					// Resolving the wrapping key with the shared path catches cycles and fills the
					// cache, so the Decrypt by ID right after finds the key there. The return
					// value is not needed.
					getKey(encKey, path);
					unwrappedKey = Decrypt(encKey, data, 0, data.Length);
				}
				else if (keyValue.StartsWith("cert#", StringComparison.OrdinalIgnoreCase))
				{
					// The thumbprint is the text between "cert#" and the colon. The personal
					// stores of the current user and then the local machine are searched, and only
					// a certificate with a private key is used to decrypt.
					var thumbPrint = keyValue.Substring(5, divLocation - 5);
					foreach (var location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
					{
						var store = new X509Store(StoreName.My, location);
						try
						{
							store.Open(OpenFlags.OpenExistingOnly | OpenFlags.ReadOnly);
							var certs = store.Certificates.Find(X509FindType.FindByThumbprint, thumbPrint, false);
							if (certs.Count > 0 && certs[0].HasPrivateKey)
							{
								var plainTextBytes = X509Helper.DecryptOAEP(certs[0], Convert.FromBase64String(keyValue.Substring(divLocation + 1)));
								unwrappedKey = Secret.FromByteArray(plainTextBytes, SecretProtection.none);
								Secret.Zeroize(plainTextBytes);
							}
						}
						finally { store.Close(); }
					}
					if (unwrappedKey == null)
						throw new InvalidOperationException("Certificate with thumbprint " + thumbPrint + " is not installed.");
				}
				else
				{
					// Any other prefix goes to the instance provider as a prefix and rest pair. If
					// it returns null, the static default provider gets the same pair.
					unwrappedKey = _keyProvider?.TryUnwrap(keyValue.Substring(0, divLocation), keyValue.Substring(divLocation + 1));
                    if (unwrappedKey == null)
                        unwrappedKey = s_defaultKeyProvider?.TryUnwrap(keyValue.Substring(0, divLocation), keyValue.Substring(divLocation + 1));
				}
				// When no branch produced a key, the whole string is tried as XML.
				if (unwrappedKey == null)
					unwrappedKey = Secret.FromXmlString(keyValue);
				if (unwrappedKey == null)
					return null;
				// Returns a process-protected copy; finally disposes the intermediate secret,
				// whichever branch produced it.
				return unwrappedKey.Copy().Protect (SecretProtection.process);
			}
			finally { unwrappedKey?.Dispose(); }
        }


		private Secret getKey (int id, List<int> path)
		{
			// path holds the IDs already being unwrapped in this call chain. Meeting one again
			// means, for example, key 1 is wrapped by key 2 and key 2 by key 1, which would
			// otherwise recurse without end.
			if (path.Contains(id))
				throw new InvalidOperationException("Recursion in keychain is not allowed");
			path.Add(id);
			Secret decryptedKey;
			KeychainEntry wrappedKey;
			lock (_decrypted)
			{
				// A cache hit returns the cached instance itself, not a copy; public callers copy
				// it.
				if (_decrypted.TryGetValue(id, out decryptedKey))
					return decryptedKey;
			}
			if (!_entries.TryGetValue(id, out wrappedKey))
				throw new KeyNotFoundException("Key ID=" + id.ToString() + " in not in the keychain");
			using (var k = decryptKeyValue(wrappedKey.Value, path))
			{
				if (k == null)
					throw new KeyNotFoundException("Key ID=" + id.ToString() + " is in invalid format");
				// The copy goes into the cache, if the entry is still current, and k is disposed by
				// using. Later calls for this ID skip decryption until Add, Remove or clear drops it.
				var keyCopy = k.Copy();
				lock (_decrypted)
				{
					KeychainEntry current;
					if (_entries.TryGetValue(id, out current) && object.ReferenceEquals(current, wrappedKey))
						_decrypted[wrappedKey.Id] = keyCopy;
				}
				return keyCopy;
			}
		}

		private void clear()
		{
			// _decrypted is null after binary deserialization until OnDeserialization runs, and
			// then nothing is cleared.
			if (_decrypted != null)
			{
				// The entries are emptied first, then the cached secrets are disposed.
				Interlocked.Exchange (ref _entries, new SortedDictionary<int, KeychainEntry>());
				lock (_decrypted)
				{
					foreach (var ks in _decrypted.Values)
					{
						if (ks != null)
							ks.Dispose();
					}
				}
				_decrypted.Clear();
			}
		}

		#endregion

		#region IXmlSerializable member

		System.Xml.Schema.XmlSchema System.Xml.Serialization.IXmlSerializable.GetSchema ()
		{
			return null;
		}

		void System.Xml.Serialization.IXmlSerializable.ReadXml (System.Xml.XmlReader reader)
		{
			reader.MoveToContent ();
			// A missing readonly attribute means false.
			bool isReadonly = bool.Parse(reader.GetAttribute("readonly") ?? "false");
			var keys = new SortedDictionary<int, KeychainEntry> ();
			// IsEmptyElement is read before ReadStartElement moves past the element, so an empty
			// root element yields an empty keychain.
			var isEmpty = reader.IsEmptyElement;
			reader.MoveToContent ();
			reader.ReadStartElement();
			if (!isEmpty)
			{
				while (reader.NodeType != System.Xml.XmlNodeType.EndElement)
				{
					if (reader.NodeType == System.Xml.XmlNodeType.Element)
					{
						reader.MoveToContent ();
						// The id attribute is required; int.Parse throws if it is missing or not
						// an integer.
						var keyId = int.Parse (reader.GetAttribute ("id"), System.Globalization.NumberStyles.Integer);
						var description = reader.GetAttribute ("description");
						var options = KeychainEntryOptions.None;
						var optionText = reader.GetAttribute("options");
						if (optionText != null)
						{
							// Spaces, '|', ',' and ';' are all turned into commas for Enum.Parse,
							// which ignores case; for example "Default | Legacy" becomes
							// "Default,Legacy".
							options = (KeychainEntryOptions) Enum.Parse(
							    typeof(KeychainEntryOptions),
							    System.Text.RegularExpressions.Regex.Replace(optionText, @"[\s\|,;]+", ","), true);
						}
						var tags = KeychainEntry.SplitTags (reader.GetAttribute ("tags") ?? string.Empty);
						string value = null;
						// An element with no content gives a null value, which is an entry that
						// only marks that a key exists.
						if (reader.IsEmptyElement)
							reader.Read();
						else
							value = reader.ReadElementString();
						// A duplicate ID makes Add throw and leaves the keychain unchanged,
						// because the new dictionary is swapped in only at the end. These entries
						// are owned by this keychain.
						keys.Add (keyId, new KeychainEntry (this, new KeychainEntry (keyId, value, tags, description, options)));
					}
					else
						reader.Read();
				}
				reader.ReadEndElement();
			}
			// Clear runs before the swap and disposes the cached secrets. It checks the current
			// flag, so reading into a keychain that is already read-only throws, and the new flag
			// takes effect only afterwards.
			Clear ();
			Interlocked.Exchange (ref _entries, keys);
			_readOnly = isReadonly;
	    }

		/// <summary>
		/// Manual serialization in order to keep the XML tags as short as possible.
		/// </summary>
		/// <param name="writer"></param>
		void System.Xml.Serialization.IXmlSerializable.WriteXml (System.Xml.XmlWriter writer)
		{
			// The readonly attribute is written only when true, matching ReadXml's default of
			// false.
			if (_readOnly)
				writer.WriteAttributeString("readonly", "true");
			foreach (var k in _entries.Values) {
				writer.WriteStartElement ("key");
				writer.WriteAttributeString ("id", k.Id.ToString ());
				// Tags are always written, joined with ';', which SplitTags reads back.
				writer.WriteAttributeString ("tags", string.Join (";", k.Tags));
				if (!string.IsNullOrEmpty (k.Description))
					writer.WriteAttributeString ("description", k.Description);
				// Enum ToString gives comma-separated flag names, which ReadXml's separator
				// handling accepts.
				if (k.Options != KeychainEntryOptions.None)
					writer.WriteAttributeString ("options", k.Options.ToString ());
				// A null value writes an empty element, which ReadXml reads back as null.
				if (k.Value != null)
					writer.WriteValue (k.Value);
				writer.WriteEndElement ();
			}
		}

		#endregion
	}
}
