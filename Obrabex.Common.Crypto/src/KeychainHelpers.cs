/*
 * Extension methods for IKeychain and IKeyring fall into three groups. One writes keychains and
 * entries to XML and loads them back. Another expands [[Keychain:tag]] placeholders and takes
 * credentials out of URIs. The rest are overloads that turn tags, whole arrays, strings and
 * XDocuments into the offset/count and key-id calls of the keychain interfaces. Tag-based
 * overloads resolve the entry with Get(tag) and use its Id. Byte-array encrypt overloads wrap the
 * input in a Secret with SecretProtection.none that is disposed right after the call. Most encrypt
 * and decrypt overloads return null for null input rather than calling the keychain.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Obrabex.Common.Crypto
{
    public static class KeychainHelpers
    {
        public static XElement ToXElement(this KeychainEntry ke) => ToXElement(ke, "key");

        /// <summary>
        /// Attributes for empty tags, a null description and None options are left out, since
        /// XElement skips null content; tags are joined with ';', options are written by enum name,
        /// and the entry value becomes the element text, which is the layout LoadKeychainEntry
        /// reads.
        /// </summary>
        public static XElement ToXElement(this KeychainEntry ke, XName tagName)
        {
            return new XElement(tagName,
                new XAttribute("id", ke.Id),
                ke.Tags.Length == 0 ? null : new XAttribute("tags", string.Join(";", ke.Tags)),
                ke.Description == null ? null : new XAttribute("description", ke.Description),
                (int)ke.Options == (int)KeychainEntryOptions.None ? null : new XAttribute("options", ke.Options),
                ke.Value
            );
        }


        public static XElement ToXElement(this Keychain kc) => ToXElement(kc, "keychain");

        /// <summary>
        /// readonly is written only when true, and children always get the name "key" whatever
        /// tagName is, which is the name LoadKeychain looks for.
        /// </summary>
        public static XElement ToXElement(this Keychain kc, XName tagName)
        {
            return new XElement(tagName, 
                (kc.IsReadOnly ? new XAttribute("readonly", kc.IsReadOnly) : null),
                kc.Select(x => ToXElement(x))
            );
        }

        public static void GetCredentialsFromUri(this IKeychain keychain, string tagPrefix, ref string location, ref string username, ref string password)
        {
            if (location != null)
            {
                // Placeholder values are URI-escaped so characters such as '@' or ':' inside a
                // secret don't break URI parsing; they are unescaped again when read from the
                // builder.
                location = keychain == null ? location : DecryptSubstrings(keychain, location, Uri.EscapeDataString);
            }

            if (location != null && Uri.TryCreate(location, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.UserInfo))
            {
                var builder = new UriBuilder(uri);
                username = Uri.UnescapeDataString(builder.UserName);
                if (builder.Password != null)
                    password = Uri.UnescapeDataString(builder.Password);

                // The lazy match stops at the first '@', removing the "user:pass@" part between
                // the scheme and the host.
                location = Regex.Replace(location, @"^(\w+://)(.*?)@(.*)$", "$1$3");
            }

            if (!string.IsNullOrEmpty(username) && string.IsNullOrEmpty(password))
            {
                // With a null keychain this lookup yields null and the method throws, so a
                // username without a password needs a keychain.
                var keyLoad = keychain?.Find(tagPrefix + username);
                if (keyLoad == null)
                {
                    throw new InvalidOperationException("Password with tag '" + (tagPrefix + username) + "' is not found in keychain");
                }
                else
                {
                    password = keyLoad.GetKeyCopy()
                        .Unprotect()
                        .ToUnprotectedString();
                }
            }
        }

        public static string DecryptSubstrings(this IKeychain kc, string str)
        {
            return DecryptSubstrings(kc, str, null);
        }

        /// <summary>
        /// Each [[Keychain:tag]] match is replaced by the entry's value, found with Get, decrypted
        /// to a string and passed through escaper. Matching ignores case, and the tag is matched
        /// lazily so several placeholders in one string stay separate. A null keychain or string
        /// returns str unchanged.
        /// </summary>
        public static string DecryptSubstrings(this IKeychain kc, string str, Func<string, string> escaper)
        {
            if (kc == null || str == null)
                return str;
            if (escaper == null)
                escaper = s => s;
            return Regex.Replace(
                str,
                @"\[\[Keychain:(?<tag>.+?)\]\]",
                e => escaper(
                    kc.Get(e.Groups["tag"].Value)
                        .GetKeyCopy()
                        .Unprotect()
                        .ToUnprotectedString()
                    ),
                RegexOptions.IgnoreCase);
        }

        public static Keychain LoadKeychain(XElement x)
        {
            // A missing readonly attribute yields a writable keychain.
            return new Keychain(x.Elements("key").Select(LoadKeychainEntry), (bool?)x.Attribute("readonly") ?? false);
        }

        public static KeychainEntry LoadKeychainEntry(XElement x)
        {
            // The value comes from the element text and falls back to a "value" attribute when the
            // text is empty.
            var value = x.Value;
            if (string.IsNullOrEmpty(value))
                value = (string)x.Attribute("value");

            // The explicit conversion throws if the id attribute is missing or not an integer, so
            // id is required while every other attribute is optional.
            var id = (int)x.Attribute("id");
            var tags = KeychainEntry.SplitTags((string)x.Attribute("tags") ?? string.Empty);
            var description = (string)x.Attribute("description");
            var type = typeof(KeychainEntryOptions);
            var options = (string)x.Attribute("options") ?? KeychainEntryOptions.None.ToString();

            return new KeychainEntry(
                id,
                value,
                tags,
                description,
                (KeychainEntryOptions)Enum.Parse(type, options, true));
        }

        public static byte[] Sign(this IKeychain keychain, int keyId, byte[] data,
            KeychainSignOptions options = KeychainSignOptions.None)
        {
            return keychain.Sign(keyId, data, 0, data.Length, options);
        }

        public static byte[] Sign(this IKeyring keyring, byte[] data, KeychainSignOptions options = KeychainSignOptions.None)
        {
            return keyring.Sign(data, 0, data.Length, options);
        }

        public static byte[] Encrypt(this IKeyring keyring, Secret data, KeychainEncryptOptions options = KeychainEncryptOptions.None)
        {
            return keyring.Encrypt(data, options);
        }

        public static byte[] Sign(this IKeychain keychain, int keyId, byte[] data)
        {
            return keychain.Sign(keyId, data, 0, data.Length, KeychainSignOptions.None);
        }

        public static byte[] Sign(this IKeychain keychain, string tag, byte[] data)
        {
            // The tag overloads sign with the entry that Get(tag) returns for
            // KeychainEntryOptions.None.
            return keychain.Sign(keychain.Get(tag).Id, data, 0, data.Length, KeychainSignOptions.None);
        }

        public static byte[] Sign(this IKeychain keychain, string tag, byte[] data, KeychainSignOptions options)
        {
            return keychain.Sign(keychain.Get(tag).Id, data, 0, data.Length, options);
        }

        public static byte[] Encrypt(this IKeychain keychain, int keyId, Secret plainTextData)
        {
            if (plainTextData == null)
                return null;
            return keychain.Encrypt(keyId, plainTextData, KeychainEncryptOptions.None);
        }

        public static byte[] Encrypt(this IKeychain keychain, string tag, Secret plainTextData, KeychainEncryptOptions options)
        {
            if (plainTextData == null)
                return null;
            return keychain.Encrypt(keychain.Get(tag).Id, plainTextData, options);
        }

        public static byte[] Encrypt(this IKeychain keychain, string tag, Secret plainTextData)
        {
            if (plainTextData == null)
                return null;
            return keychain.Encrypt(keychain.Get(tag).Id, plainTextData, KeychainEncryptOptions.None);
        }

        public static Secret Decrypt(this IKeychain keychain, string tag, byte[] data)
        {
            if (data == null)
                return null;
            return keychain.Decrypt(tag, data, 0, data.Length);
        }

        public static bool Verify(this IKeychain keychain, string tag, byte[] data, byte[] signature)
        {
            return keychain.Verify(tag, data, 0, data.Length, signature);
        }

        public static bool Verify(this IKeyring keyring, byte[] data, byte[] signature)
        {
            return keyring.Verify(data, 0, data.Length, signature);
        }

        public static Secret Decrypt(this IKeyring keyring, byte[] data)
        {
            return keyring.Decrypt(data, 0, data.Length);
        }

        public static byte[] Encrypt(this IKeyring keyring, byte[] plainTextData, int offset, int count)
        {
            if (plainTextData == null)
                return null;
            // Only the range offset..offset+count becomes the secret, which is disposed as soon as
            // Encrypt returns.
            using (var secret = Secret.FromByteArray(plainTextData, offset, count, SecretProtection.none))
                return keyring.Encrypt(secret, KeychainEncryptOptions.None);
        }

        public static byte[] Encrypt(this IKeyring keyring, byte[] plainTextData)
        {
            if (plainTextData == null)
                return null;
            using (var secret = Secret.FromByteArray(plainTextData, SecretProtection.none))
                return keyring.Encrypt(secret, KeychainEncryptOptions.None);
        }

        public static byte[] Encrypt(this IKeychain keychain, string tag, byte[] plainTextData)
        {
            if (plainTextData == null)
                return null;
            using (var secret = Secret.FromByteArray(plainTextData, SecretProtection.none))
                return keychain.Encrypt(tag, secret);
        }

        public static byte[] Encrypt(this IKeychain keychain, string tag, byte[] plainTextData, int offset, int count)
        {
            if (plainTextData == null)
                return null;
            using (var secret = Secret.FromByteArray(plainTextData, offset, count, SecretProtection.none))
                return keychain.Encrypt(tag, secret);
        }

        public static byte[] EncryptString(this IKeychain keychain, string tag, string data)
        {
            return EncryptString(keychain, tag, data, KeychainEncryptOptions.None);
        }

        public static byte[] EncryptString(this IKeychain keychain, string tag, string data,
            KeychainEncryptOptions options)
        {
            if (data == null)
                return null;

            // Empty input maps to an empty array without touching the keychain, and DecryptString
            // maps an empty array back to an empty string, so empty strings round-trip without any
            // key.
            if (data.Length == 0)
                return new byte[0];

            var utf8EncodedTextBytes = Encoding.UTF8.GetBytes(data);
            using (var secret = Secret.FromByteArray(utf8EncodedTextBytes, SecretProtection.none))
                return keychain.Encrypt(tag, secret, options);
        }

        public static string DecryptString(this IKeychain keychain, string tag, byte[] databytes)
        {
            if (databytes == null)
                return null;
            if (databytes.Length == 0)
                return string.Empty;

            // The decrypted secret and its unprotected view are both disposed once the UTF-8 text
            // has been decoded.
            using (var secret = keychain.Decrypt(tag, databytes))
            using (var unprotected = secret.Unprotect())
                return Encoding.UTF8.GetString(unprotected.ToArray());
        }

        public static byte[] EncryptXml(this IKeychain keychain, string tag, XDocument xDocument)
        {
            if (xDocument == null)
                return null;
            using (var xmlDataStream = new MemoryStream())
            {
                // The document is written without indentation, and DecryptXml loads with
                // PreserveWhitespace, so the document comes back with exactly the whitespace it
                // was saved with.
                var writerSettings = new XmlWriterSettings { Indent = false };
                using (var writer = XmlWriter.Create(xmlDataStream, writerSettings))
                    xDocument.Save(writer);

                return keychain.Encrypt(tag, xmlDataStream.ToArray());
            }
        }

        public static XDocument DecryptXml(this IKeychain keychain, string tag, byte[] databytes)
        {
            if (databytes == null)
                return null;

            using (var secret = keychain.Decrypt(tag, databytes)
                .Unprotect())
            using (var resultXmlStream = new MemoryStream(secret.ToArray(), false))
            using (var reader = XmlReader.Create(resultXmlStream))
                return XDocument.Load(reader, LoadOptions.PreserveWhitespace);
        }

        /// <summary>
        /// Shorthand for Get and Find with KeychainEntryOptions.None; callers here use Find where a
        /// missing entry is handled by a null check.
        /// </summary>
        public static KeychainEntry Get(this IKeychain keychain, string tag)
        {
            return keychain.Get(tag, KeychainEntryOptions.None);
        }

        public static KeychainEntry Find(this IKeychain keychain, string tag)
        {
            return keychain.Find(tag, KeychainEntryOptions.None);
        }
    }
}
