/*
 * Wraps a Secret so it can go through binary (ISerializable) and XML (IXmlSerializable)
 * serialization while being written at a required protection level. Both write paths call prepare.
 * It returns either the held secret or a re-protected copy, and the caller disposes the result
 * only when it differs from the held secret, so the wrapped secret is never changed or disposed.
 * On read, secrets that arrive unprotected are protected with the shared static level exposed
 * through ProtectionForNewSecrets. Subclasses change only the XML text form, by overriding
 * ReadXmlInternal and WriteXmlInternal.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obrabex.Common.Crypto
{
	[Serializable]
	public class SecretSerializerProtected : ISerializable, IXmlSerializable
	{
		/// <summary>
		/// This is shared process-wide, not per instance, so changing it affects every later read
		/// in all subclasses and in SecretSerializerXmlContext.
		/// </summary>
		protected static SecretProtection s_protectionRead = SecretProtection.process;

		[NonSerialized]
		Secret _secret;

		[NonSerialized]
		SecretProtection _requiredProtection;

		[NonSerialized]
		Secret _extraEntropy;

		public SecretSerializerProtected() : this(null, SecretProtection.process, null) { }
		public SecretSerializerProtected(SecretProtection requiredProtection) : this(null, requiredProtection, null) { }
		/// <summary>
		/// With a null secret the required protection falls back to process.
		/// </summary>
		public SecretSerializerProtected(Secret secret) : this(secret, secret?.Protection ?? SecretProtection.process, null) { }
		public SecretSerializerProtected(Secret secret, SecretProtection requiredProtection) : this(secret, requiredProtection, null) { }

		public SecretSerializerProtected(Secret secret, SecretProtection requiredProtection, Secret extraEntropy)
		{
			this._secret             = secret;
			this._requiredProtection = requiredProtection;
			this._extraEntropy       = extraEntropy;
		}

		// Serialization constructor
		protected SecretSerializerProtected(SerializationInfo si, StreamingContext context)
		{
			// "pt" is read first because it tells FromByteArray how the "dt" bytes are protected.
			this._requiredProtection = (SecretProtection)si.GetValue("pt", typeof(SecretProtection));
			byte[] data = (byte[])si.GetValue("dt", typeof(byte[]));
			// An empty or missing payload leaves the secret null, which is how GetObjectData
			// records a null secret.
			if (data != null && data.Length > 0)
			{
				this._secret = Secret.FromByteArray(data, this._requiredProtection);
				// The deserialized buffer is cleared once the Secret has been built from it.
				Secret.Zeroize(data);
				// Only data stored with protection none is re-protected here; data stored
				// protected keeps the level it was stored with.
				if (this._requiredProtection == SecretProtection.none && s_protectionRead != SecretProtection.none)
				{
					this._secret.Protect(s_protectionRead);
				}
			}
		}

		public static SecretProtection ProtectionForNewSecrets
		{
			get { return s_protectionRead; }
			set { s_protectionRead = value; }
		}

		public Secret Secret
		{
			get { return this._secret; }
			set { this._secret = value; }
		}

		public SecretProtection RequiredProtection
		{
			get { return this._requiredProtection; }
		}

		/// <summary>
		/// When the protection already matches, the held secret itself is returned. Otherwise a
		/// copy is made and protected with the extra entropy, or unprotected when the required
		/// level is none.
		/// Setting s to null before returning means the finally disposes the copy only if Protect
		/// throws.
		/// </summary>
		private Secret prepare()
		{
			if (this._secret.Protection != this._requiredProtection)
			{
				Secret s = this._secret.Copy();
				try
				{
					if (this._requiredProtection != SecretProtection.none) s.Protect(this._requiredProtection, this._extraEntropy);
					else s.Unprotect();
					Secret result = s;
					s = null;
					return result;
				}
				finally
				{
					if (s != null) s.Dispose();
				}
			}
			else
			{
				return this._secret;
			}
		}

		[SecurityPermissionAttribute(SecurityAction.LinkDemand, Flags=SecurityPermissionFlag.SerializationFormatter)]
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// A null secret is written as an empty array with protection none, which the
			// serialization constructor reads back as a null secret.
			if (this._secret == null)
			{
				info.AddValue("dt", new byte[] {});
				info.AddValue("pt", SecretProtection.none);
				return;
			}

			Secret s = this._secret;
			try { 
				s = prepare();
				info.AddValue("dt", s.ToArray());
				// The stored "pt" is the protection of the bytes actually written, so the reader
				// knows how to load them.
				info.AddValue("pt", s.Protection);
			}
			finally { if (s != this._secret) s.Dispose(); }
		}

		public XmlSchema GetSchema()
		{
			return null;
		}

		public void ReadXml(XmlReader reader)
		{
			// Only a reader positioned on an element is accepted; any other node type throws.
			if (reader.NodeType == XmlNodeType.Element)
			{
				this._secret = ReadXmlInternal(reader);
				// A secret that comes back unprotected is protected at the shared static level; an
				// already protected one is kept as read.
				if (this._secret != null && !this._secret.IsProtected) this._secret.Protect(s_protectionRead);
			}
			else throw new NotImplementedException();
		}

		public void WriteXml(XmlWriter writer)
		{
			// A null or zero-length secret writes no content, leaving the element empty.
			if (this._secret == null || this._secret.Length == 0) return;

			Secret s = this._secret;
			try
			{
				s = prepare();
				WriteXmlInternal(writer, s);
			}
			finally { if (s != this._secret) s.Dispose(); }
		}

		protected virtual Secret ReadXmlInternal(XmlReader reader)
		{
			// The text is zeroized after parsing, whether parsing succeeds or throws.
			string text = reader.ReadElementContentAsString();
			try { return Secret.FromXmlString(text); }
			finally { Secret.Zeroize(text); }
		}

		protected virtual void WriteXmlInternal(XmlWriter writer, Secret secret)
		{
			if (secret != null)
			{
				writer.WriteString(secret.ToXmlString());
			}
		}
	}
}
