/*
 * Holds network credentials scoped by authentication type, usage and server, and picks the one
 * that fits a request. SdxNetworkCredential decides for itself whether it matches a URI, type and
 * usage, and turns a match into a NetworkCredential with a plain-text password. SdxCredentialList
 * asks its entries in list order and returns the first match, and SdxCredentialProvider does the
 * same over several such lists, so earlier entries win. The password sits in a secret holder and
 * crosses XML through a separate serializer property.
 */
using System;
#pragma warning disable 618
using System.Collections.Generic;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Net;
using Obrabex.Common.Crypto;
using Microsoft.Win32;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	[Serializable]
	[XmlType(Namespace = "http://sdx.obrabex.com/namespace/clientpolicies/1")]
	public class SdxNetworkCredential : ISdxNetworkCredentials, ICredentials, ICredentialsByHost
	{
		[XmlElement("Username")]
		public string UserName { get; set; }

		/// <summary>
		/// Wraps the secret in a holder without extra protection; assigning null drops the holder
		/// so the getter returns null.
		/// </summary>
		[XmlIgnore]
		public Secret Password { get => _secretSerializerProtected?.Secret; set => _secretSerializerProtected = value == null ? null : new SecretSerializerProtected(value, SecretProtection.None); }

		[XmlElement("Domain")]
		public string Domain { get; set; }

		[XmlElement("AuthType")]
		public SdxAuthenticationType AuthenticationType { get; set; }

		[XmlElement("Usages")]
		public SdxCredentialsUsages Usages { get; set; }

		[XmlElement("Server")]
		public string ServerOrRegex { get; set; }

		public bool ShouldPromptForCredentials => (AuthenticationType & SdxAuthenticationType.Prompt) == SdxAuthenticationType.Prompt;

		/// <summary>
		/// Only holds when no user name is set, so an entry that names a user never counts as using
		/// default credentials.
		/// </summary>
		public bool UseDefaultCredentials => (AuthenticationType & SdxAuthenticationType.DefaultCredentials) == SdxAuthenticationType.DefaultCredentials && string.IsNullOrEmpty(UserName);

		public string GetPasswordInsecure()
		{
			if (Password == null)
			{
				return null;
			}

			// Unprotects a copy and disposes it after reading, so the stored secret itself is left
			// as it was.
			using (var copy = Password.Copy().Unprotect())
			{
				return copy.ToUnprotectedString();
			}
		}

		/// <summary>
		/// Carries the password through XmlSerializer in place of the ignored Password property; a
		/// missing or zero-length secret on read leaves Password null, and a read secret is copied
		/// rather than kept.
		/// </summary>
		[XmlElement("password", typeof(SecretSerializerXmlString))]
		public SecretSerializerXmlString xml_Password
		{
			get => new SecretSerializerXmlString(Password, SecretProtection.Auto);
			set => Password = value == null || value.Secret == null || value.Secret.Length == 0 ? null : value.Secret.Copy();
		}

		[NonSerialized]
		SecretSerializerProtected _secretSerializerProtected;

		/// <summary>
		/// Copies the password secret so the copy and this object can be disposed or changed
		/// independently; the other members are enums or strings.
		/// </summary>
		public SdxNetworkCredential DeepCopy()
		{
			return new SdxNetworkCredential
				{
					AuthenticationType = AuthenticationType,
					Domain = Domain,
					Password = Password?.Copy(),
					ServerOrRegex = ServerOrRegex,
					Usages = Usages,
					UserName = UserName
				};
		}

		public string DisplayUserAs =>
			!string.IsNullOrEmpty(Domain) ?
			$"{Domain}\\{(UserName ?? "user")}" :
			UserName ?? string.Empty;

		public SdxNetworkCredential GetSdxCredential(Uri uriObje, SdxAuthenticationType authenticationType, SdxCredentialsUsages usage)
		{
			// Every flag of the requested type must be present in this entry's type unless the
			// entry accepts Any; usage is checked the same way just below.
			if (AuthenticationType != SdxAuthenticationType.Any && (authenticationType & AuthenticationType) != authenticationType)
			{
				return null;
			}

			if (Usages != SdxCredentialsUsages.Any && (usage & Usages) != usage)
			{
				return null;
			}

			// An entry without a server applies to every URI.
			if (ServerOrRegex == null)
			{
				return this;
			}

			// A value starting with ^ is taken as a regular expression over the full request URI
			// text.
			if(ServerOrRegex.StartsWith("^"))
			{
				if (!Regex.IsMatch(uriObje.ToString(), ServerOrRegex))
					return null;
				return this;
			}

			var uri = new Uri(ServerOrRegex);
			var uri2 = new Uri(uriObje.ToString());
			// Any scheme beginning with ftp, such as ftps, is folded to ftp on both sides so those
			// variants compare as equal.
			if (uri.Scheme.StartsWith("ftp", StringComparison.OrdinalIgnoreCase) && uri.Scheme != "ftp")
			{
				uri = new UriBuilder(uri) {Scheme = "ftp"}.Uri;
			}
			if (uri2.Scheme.StartsWith("ftp", StringComparison.OrdinalIgnoreCase) && uri2.Scheme != "ftp")
			{
				uri2 = new UriBuilder(uri2) {Scheme = "ftp"}.Uri;
			}
			if (uri.Equals(uri2))
			{
				return this;
			}

			if (string.IsNullOrEmpty(uri.PathAndQuery))
			{
				var builder = new UriBuilder(uri);
				builder.Path = null;
				builder.Query = null;
				if (uri.Equals(uri2))
				{
					return this;
				}
			}

			// Falls back to a prefix test on scheme, authority and path with the query dropped, so
			// a stored path /docs covers a request for /docs/a on the same scheme and host.
			var str2 = uri2.GetLeftPart(UriPartial.Path);
			var str = uri.GetLeftPart(UriPartial.Path);
			if (str2.StartsWith(str))
				return this;
			return null;
		}

		public NetworkCredential GetCredential(Uri uri, string authType)
		{
			// An authentication type name that matches no SdxAuthenticationType member ends the
			// lookup with null.
			var authType2 = convertAuthType(authType);

			if (authType2 != null)
			{
				var credential = GetSdxCredential(uri, authType2.Value, SdxCredentialsUsages.None);
				if (credential != null)
				{
					return new NetworkCredential(credential.UserName, credential.GetPasswordInsecure(), credential.Domain);
				}
			}

			return null;
		}

		public NetworkCredential GetCredential(string host, int port, string authenticationType)
		{
			var authType2 = convertAuthType(authenticationType);

			if (authType2 != null)
			{
				// Wraps host and port in an http URI so the same server matching as
				// GetSdxCredential applies.
				var uriObj = new Uri("http://" + host + ":" + port);

				var credential = GetSdxCredential(uriObj, authType2.Value, SdxCredentialsUsages.None);

				if (credential != null)
				{
					return new NetworkCredential(credential.UserName, credential.GetPasswordInsecure(), credential.Domain);
				}
			}

			return null;
		}

		/// <summary>
		/// Compares against each member name ignoring case and parses only on a hit, so null or
		/// unknown names give null instead of an exception.
		/// </summary>
		SdxAuthenticationType? convertAuthType(string authType)
		{
			var validTypes = Enum.GetNames(typeof (SdxAuthenticationType));
			foreach (var validType in validTypes)
			{
				if (string.Compare(validType, authType, StringComparison.OrdinalIgnoreCase) == 0)
				{
					return (SdxAuthenticationType) Enum.Parse(typeof (SdxAuthenticationType), authType, true);
				}
			}

			return null;
		}

		public override string ToString()
		{
			// Prints asterisks in place of any non-empty password.
			return $"SdxNetworkCredential(UserName={UserName ?? "<null>"}, Password={(Secret.IsNullOrEmpty(Password) ? "<null>" : "****")}, Domain={Domain ?? "<null>"}, AuthType={AuthenticationType}, Usage={Usages}, Server={ServerOrRegex})";
		}
	}

	/// <summary>
	/// Keeps credentials in priority order: lookups return the first entry that matches, and Push
	/// puts a credential in front of all existing ones.
	/// </summary>
	[Serializable]
	[XmlType(Namespace = "http://sdx.obrabex.com/namespace/clientpolicies/1")]
	public class SdxCredentialList : MarshalByRefObject, ISdxNetworkCredentials, ICredentials, ICredentialsByHost
	{
		public List<SdxNetworkCredential> Items = new List<SdxNetworkCredential>();

		public void Push(SdxNetworkCredential credential)
		{
			Items.Insert(0, credential);
		}

		public void Add(SdxNetworkCredential credential)
		{
			Items.Add(credential);
		}

		public void Remove(SdxNetworkCredential credential)
		{
			Items.Remove(credential);
		}

		public SdxNetworkCredential GetSdxCredential(Uri uriObj, SdxAuthenticationType authenticationType, SdxCredentialsUsages usage)
		{
			if (Items != null)
			{
				foreach (var item in Items)
				{
					if (item != null)
					{
						var sdxNetworkCredential = item.GetSdxCredential(uriObj, authenticationType, usage);
						if (sdxNetworkCredential != null)
						{
							return sdxNetworkCredential;
						}
					}
				}
			}

			return null;
		}

		public NetworkCredential GetCredential(Uri uri, string authType)
		{
			if (Items != null)
			{
				foreach (var item in Items)
				{
					var networkCredential = item.GetCredential(uri, authType);
					if (networkCredential != null)
					{
						return networkCredential;
					}
				}
			}

			return null;
		}

		public NetworkCredential GetCredential(string host, int port, string authenticationType)
		{
			if (Items != null)
			{
				foreach (var item in Items)
				{
					var networkCredential = item.GetCredential(host, port, authenticationType);
					if (networkCredential != null)
					{
						return networkCredential;
					}
				}
			}

			return null;
		}
	}

	/// <summary>
	/// Searches its credential lists in list order and returns the first match from any of them.
	/// </summary>
	public class SdxCredentialProvider : MarshalByRefObject, ISdxNetworkCredentials, ICredentials, ICredentialsByHost
	{
		readonly List<SdxCredentialList> _items = new List<SdxCredentialList>();

		public List<SdxCredentialList> Items => _items;

		public SdxNetworkCredential GetSdxCredential(Uri uriObj, SdxAuthenticationType authenticationType, SdxCredentialsUsages usage)
		{
			foreach (var item in _items)
			{
				var sdxNetworkCredential = item.GetSdxCredential(uriObj, authenticationType, usage);
				if (sdxNetworkCredential != null)
				{
					return sdxNetworkCredential;
				}
			}

			return null;
		}

		public NetworkCredential GetCredential(Uri uri, string authType)
		{
			foreach (var item in _items)
			{
				var networkCredential = item.GetCredential(uri, authType);
				if (networkCredential != null)
				{
					return networkCredential;
				}
			}

			return null;
		}

		public NetworkCredential GetCredential(string host, int port, string authenticationType)
		{
			foreach (var item in _items)
			{
				var networkCredential = item.GetCredential(host, port, authenticationType);
				if (networkCredential != null)
				{
					return networkCredential;
				}
			}
			return null;
		}
	}
}
