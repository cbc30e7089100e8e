/*
 * A SecretSerializerProtected that writes secrets as text through SecretSerializerXmlContext and
 * reads them back with FromString. The value is written in plain form when the required protection
 * is none and either no context is active or the instance ignores the context. Every other case
 * goes through the context-aware ToXmlString.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obrabex.Common.Crypto
{
	[Serializable]
	public class SecretSerializerXmlString : SecretSerializerProtected
	{
		/// <summary>
		/// Only the four-argument constructor sets this; the serialization constructor leaves it
		/// false, and it has no effect on reading.
		/// </summary>
		bool	_ignoreContext;

		public SecretSerializerXmlString() { }
		public SecretSerializerXmlString(Secret secret) : this(secret, secret?.Protection ?? SecretProtection.process) { }
		public SecretSerializerXmlString(Secret secret, SecretProtection defaultProtection) : base(secret, defaultProtection) { }
		public SecretSerializerXmlString(Secret secret, SecretProtection defaultProtection, bool ignoreContext) : base(secret, defaultProtection) { _ignoreContext = ignoreContext; }

		// Serialization constructor
		protected SecretSerializerXmlString(SerializationInfo si, StreamingContext context) : base(si, context) { }

		protected override Secret ReadXmlInternal(XmlReader reader)
		{
			string text = reader.ReadElementContentAsString();
			// FromString handles both prefixed encrypted text and plain text.
			try { return SecretSerializerXmlContext.FromString(text); }
			finally { Secret.Zeroize(text); }
		}

		protected override void WriteXmlInternal(XmlWriter writer, Secret secret)
		{
			if (secret != null)
			{
				// A required level other than none skips the plain path even without a context,
				// and ToXmlString then applies that level.
				if (this.RequiredProtection == SecretProtection.none)
				{
					if (_ignoreContext || !SecretSerializerXmlContext.InContext)
					{
						writer.WriteString(SecretSerializerXmlContext.ToUnprotectedString(secret));
						return;
					}
				}
				writer.WriteString(SecretSerializerXmlContext.ToXmlString(secret, this.RequiredProtection));
			}
		}
	}
}
