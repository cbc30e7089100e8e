/*
 * A SecretSerializerProtected whose XML content goes through SecretSerializerXmlContext. When a
 * context is active, the secret is encrypted with the context secret; otherwise it is written at
 * the required protection. Reading accepts both the context-encrypted base64 form and Secret's
 * plain XML string form.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Obrabex.Common.Crypto
{
	[Serializable]
	public class SecretSerializerXmlBinary : SecretSerializerProtected
	{
		public SecretSerializerXmlBinary() { }
		public SecretSerializerXmlBinary(Secret secret) : this(secret, secret?.Protection ?? SecretProtection.process) { }
		public SecretSerializerXmlBinary(Secret secret, SecretProtection defaultProtection) : base(secret, defaultProtection) { }

		// Serialization constructor
		protected SecretSerializerXmlBinary(SerializationInfo si, StreamingContext context) : base(si, context) { }

		protected override Secret ReadXmlInternal(XmlReader reader)
		{
			string text = reader.ReadElementContentAsString();
			try { return SecretSerializerXmlContext.FromXmlString(text); }
			finally { Secret.Zeroize(text); }
		}

		protected override void WriteXmlInternal(XmlWriter writer, Secret secret)
		{
			// The context-aware form is always used; the required protection applies only when no
			// context is active.
			writer.WriteString(SecretSerializerXmlContext.ToXmlString(secret, this.RequiredProtection));
		}
	}
}
