/*
 * Decrypts and parses a user ticket. The constructors pick an AES key from a keyring or a Secret
 * and call init, which splits off a 16-byte IV, decrypts, checks a trailing SHA-1 hash and reads
 * pipe-separated fields into the properties. Optional fields add a time zone offset, a
 * distinguished name, a hex user key and compressed XML settings. The user key is kept both as a
 * Secret and as raw bytes, and only the bytes survive binary serialization.
 */
using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using System.Globalization;
using System.Security.Cryptography;
using System.Collections.Specialized;
using System.Runtime.Serialization;
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	[Serializable]
	public class WebTicket
	{
		[NonSerialized]
		private Secret _secret;
		/// <summary>
		/// Raw key bytes that carry the user key through binary serialization; the UserKey setter
		/// and init keep them in step with _secret.
		/// </summary>
		private byte[] _secretData;
		private bool _needsRenew;

		[System.Xml.Serialization.XmlIgnore] public Guid UserId {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string SwitchId {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string DisplayName {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string Email {get; protected set; }
		public string UserPrincipalName
		{
			get
			{
				return SwitchId;
			}
		}
		[System.Xml.Serialization.XmlIgnore] public Guid? OrganizationId {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string OrganizationName {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string SupportContact {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string Roles {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public DateTime? Time {get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public TimeSpan? TimeZoneOffSet { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string Token { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string DistinguishedName { get; protected set; }

		[System.Xml.Serialization.XmlIgnore]
		public Secret UserKey
		{
			get
			{
				return _secret;
			}
			// Null disposes the current key and clears both fields. Otherwise the old key is
			// disposed, the stored key comes from value.Copy(), and _secretData is filled from an
			// unprotected view of another Copy() that the using block disposes.
			protected set
			{
				if (value == null)
				{
					if (_secret != null)
						_secret.Dispose();
					_secret = null;
					_secretData = null;
					return;
				}
				if (_secret != null)
					_secret.Dispose();
				_secret = value.Copy();
				using (var view = _secret.Copy().Unprotect())
					_secretData = view.ToArray();
			}
		}

		[OnDeserialized]
		internal void OnDeserializedMethod(StreamingContext context)
		{
			// Only a ticket that had a user key gets _secret back; otherwise UserKey stays null.
			if (_secretData != null)
				_secret = Secret.FromByteArray(_secretData);
		}

		[System.Xml.Serialization.XmlIgnore] public string Nonce { get; protected set; }

		[System.Xml.Serialization.XmlIgnore]
		public NameValueCollection Configuration { get; protected set; }

		[System.Xml.Serialization.XmlIgnore] public string Features { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string[] Wildcards { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string CustomerId { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string OrganizationCode { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string Country { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string FirstName { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string LastName { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public string MiddleName { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public WebTicketProxyInfo[] Proxies { get; protected set; }
		[System.Xml.Serialization.XmlIgnore] public WebTicketProxyOfInfo[] CanBeProxyOf { get; protected set; }

		public bool NeedsRenewal
		{
			get
			{
				// Setting false clears only the manual flag; a missing or nearly expired Token
				// still reports true.
				return _needsRenew || IsTokenNeedsRenewal(Token);
			}
			set
			{
				_needsRenew = value;
			}
		}
		/// <summary>
		/// The expiry is the third colon-separated item, read as a hexadecimal UTC file time. A
		/// null token, fewer than three items or unparsable text gives null; for example, a:b
		/// yields null.
		/// </summary>
		public static DateTime? GetTokenExpiration(string token)
		{
			if (token == null)
				return null;
			var items = token.Split(':');
			if (items.Length < 3)
				return null;
			try
			{
				return DateTime.FromFileTimeUtc(Convert.ToInt64(items[2], 16));
			}
			catch
			{
				return null;
			}
		}
		public static bool IsTokenNeedsRenewal(string token)
		{
			var expiration = GetTokenExpiration(token);
			if (expiration == null)
				return true;
			try
			{
				// Renewal is due when less than five minutes remain, which includes tokens already
				// past expiry; a token with no readable expiry always needs renewal.
				return expiration.Value - DateTime.UtcNow < TimeSpan.FromMinutes(5);
			}
			catch
			{
				// Weird date
				return false;
			}
		}

		protected WebTicket()
		{
		}

		public WebTicket(IKeyring keyring, string expectedNonce, string encTicket) : this(keyring, expectedNonce, fromHex(encTicket))
		{}

		public WebTicket(IKeyring keyring, string expectedNonce, byte[] encTicket)
		{
			using (var key = keyring.GetKeyCopy(keyring.DefaultKeyId))
				init(key, expectedNonce, encTicket);
		}

		public WebTicket(Secret ticketKey, string expectedNonce, string encTicket) : this(ticketKey, expectedNonce, fromHex(encTicket))
		{}

		public WebTicket(Secret ticketKey, string expectedNonce, byte[] encTicket)
		{
			init(ticketKey, expectedNonce, encTicket);
		}

		private void init(Secret ticketKey, string expectedNonce, byte[] encTicket)
		{
			// encTicket is a 16-byte IV followed by ciphertext. Input shorter than 16 bytes fails
			// here, outside the try, so it is not reported as a corrupted ticket.
			byte[] iv = new byte[16];
			var encData = new byte[encTicket.Length - 16];
			Array.Copy(encTicket, iv, 16);
			Array.Copy(encTicket, 16, encData, 0, encData.Length);
			try
			{
				byte[] message;
				using (var keyCopy = ticketKey.Copy().Unprotect())
				{
					byte[] keyArray = null;
					try
					{
						keyArray = keyCopy.ToArray();
						using (SymmetricAlgorithm aesCSP = CryptoFactory.CreateAES())
						{
							aesCSP.Padding = PaddingMode.PKCS7;
							using (ICryptoTransform transform = aesCSP.CreateDecryptor(keyArray, iv))
							{
								message = transform.TransformFinalBlock(encData, 0, encData.Length);
							}
						}
					}
					finally
					{
						if (keyArray != null)
							Secret.Zeroize(keyArray);
					}
				}

				// The plaintext ends with a 20-byte SHA-1 of everything before it, so a 100-byte
				// plaintext gives an 80-byte message and a 20-byte hash.
				var msg = new byte[message.Length - 20];
				var hash = new byte[20];
				Array.Copy(message, msg, msg.Length);
				Array.Copy(message, msg.Length, hash, 0, hash.Length);

				using (HashAlgorithm sha1 = CryptoFactory.CreateSHA1())
				{
					if (!CryptoUtil.AreEqual(sha1.ComputeHash(msg), hash))
					{
						throw new ApplicationException("Invalid hash");
					}
				}

				// Fields 0 to 10 must exist. A shorter list throws IndexOutOfRangeException, which
				// the catch turns into the corrupted-ticket error.
				var items = Encoding.UTF8.GetString(msg).Split('|');
				// An empty or null expected nonce accepts any nonce in the ticket.
				if (items[0] != expectedNonce && !string.IsNullOrEmpty(expectedNonce))
					throw new ApplicationException("Nonce in the ticket (" + items[0] + ") is not expected");

				Nonce = items[0];
				// Field order is 0 nonce, 1 time, 2 switch id, 3 display name, 4 user id, 5
				// organization name, 6 organization id (empty means none), 7 email, 8 support
				// contact, 9 roles, 10 token.
				UserId = new Guid(items[4]);
				SwitchId = items[2];
				DisplayName = items[3];
				Email = items[7];
				OrganizationId = string.IsNullOrEmpty(items[6]) ? (Guid?)null : new Guid(items[6]);
				OrganizationName = items[5];
				SupportContact = items[8];
				Roles = items[9];
				Token = items[10];
				if (string.IsNullOrEmpty(Token))
					Token = null;

				DateTime time;
				// An unparsable time leaves Time null and skips the skew check. A parsed time is
				// read as UTC and must lie within 24 hours of now, in either direction.
				if(DateTime.TryParse(items[1], null, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out time))
				{
					Time = time;
					//defence against a clock skew
					if (Math.Abs((time - DateTime.UtcNow).TotalHours) > 24)
						throw new InvalidOperationException("Unexpected ticket time: " + time.ToString("o"));
				}

				// Fields 11 and later are optional. Field 11 is an offset in minutes, so 120 gives
				// two hours, and non-numeric text is ignored.
				if (items.Length > 11)
				{
					int tzOffset;
					if (Int32.TryParse(items[11], out tzOffset))
						TimeZoneOffSet = TimeSpan.FromMinutes(tzOffset);
				}

				if (items.Length > 12)
					DistinguishedName = items[12];

				if (items.Length > 13)
				{
					_secretData = fromHex(items[13]);
					_secret = Secret.FromByteArray(_secretData);
					_secret.Protect();
				}

				if (items.Length > 14 && !string.IsNullOrEmpty(items[14]))
				{
					// Field 14 is Base64 of deflate-compressed XML. Configuration is created empty
					// whenever this field is non-empty, even if the XML has no config element.
					using (var sr = new DeflateStream(new MemoryStream(Convert.FromBase64String(items[14]), false), CompressionMode.Decompress))
					{
						Configuration = new NameValueCollection();
						var xe = XDocument.Load(sr).Root;
						if (xe != null)
						{
							Features = xe.Element("features")?.Value;

							var confE = xe.Element("config");
							if (confE != null)
							{
								foreach (var el in confE.Elements("v"))
									Configuration[(string)el.Attribute("name")] = el.Value;
							}
							var wc = xe.Element("wildcards");
							if (wc != null)
								Wildcards = (from x in wc.Elements("w") select x.Value).ToArray();

							var po = xe.Element("proxyOf");
							if (po != null)
								CanBeProxyOf = (from x in po.Elements("p") select new WebTicketProxyOfInfo
								{
									UserPrincipalName = x.Value,
									DisplayName = (string)x.Attribute("d"),
									OrganizationId = (Guid?)x.Attribute("oid"),
									IsGroupMailbox = (bool?)x.Attribute("group") ?? false,
									Email = (string)x.Attribute("e")
								}).ToArray();

							var pa = xe.Element("access");
							if (pa != null)
								Proxies = (from x in pa.Elements("p") select new WebTicketProxyInfo
								{
									Filter = x.Value,
									DisplayName = (string)x.Attribute("d")
								}).ToArray();

							var ecom = xe.Element("ecom");
							if (ecom != null)
							{
								CustomerId = ecom.Element("customerId")?.Value;
								OrganizationCode = ecom.Element("orgCode")?.Value;
								Country = ecom.Element("country")?.Value;
								FirstName = ecom.Element("fn")?.Value;
								LastName = ecom.Element("ln")?.Value;
								MiddleName = ecom.Element("mn")?.Value;
							} 
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure inside the try, including the hash, nonce and time checks, is
				// rethrown with the original as the inner exception.
				throw new InvalidOperationException("Ticket is corrupted.", ex);
			}
		}
		private static byte[] fromHex(string param)
		{
			return CryptoUtil.FromHex(param);
		}
	}


}
