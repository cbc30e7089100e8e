/*
 * Holds a scoped context secret that serialization uses as the key for encrypting secret values,
 * plus the static helpers that encrypt and decrypt them. Each instance makes its secret current
 * and restores the previous one on Dispose, so scopes nest and must be disposed in reverse order
 * of creation. The current value lives in an AsyncLocal, so it follows async calls rather than a
 * single thread. Encrypted output carries a fixed prefix so readers can tell it from plain text.
 * Without a context, values are written in a contextless form that the caller chooses.
 */
using System;
using System.Threading;

namespace Obrabex.Common.Crypto
{
	/// <summary>
	/// This class used to store security context for XML serialization and deserialization. Instances of this class
	/// are designed to be scoped so see for examples of usage.
	/// </summary>
	/// <example>
	/// Use as follows to specify a secret during serialization.
	/// <code>
	///	using (new SecretSerializerXmlContext(secret))<br/>
	///	{<br/>
	///		XmlSerializer serializer = new XmlSerializer(objAlpha.GetType());<br/>
	///		TextWriter writer = new StreamWriter("C:\\Test.xml");<br/>
	///		serializer.Serialize(writer, objAlpha);<br/>
	///		writer.Close();<br/>
	///	}
	/// </code>
	/// </example>
	public sealed class SecretSerializerXmlContext : IDisposable
	{
		/// <summary>
		/// AsyncLocal passes the value into child async flows, so a context set before an await is
		/// still seen after it; a value set inside a child flow is not seen by its caller.
		/// </summary>
		private static AsyncLocal<Secret>         s_state = new AsyncLocal<Secret>();
		/// <summary>
		/// The prefix is sixteen characters, a multiple of four, so it decodes as base64 into
		/// twelve whole bytes with no padding, and base64 text appended after it decodes
		/// independently.
		/// </summary>
		private static string                    protPrefix = "//PROTECTEDDATA/";
		/// <summary>
		/// This is the binary form of the prefix; FromBinary matches raw bytes against it, which is
		/// the layout ToBinary produces.
		/// </summary>
		private static byte[]                    binaryPrefix = Convert.FromBase64String(protPrefix);

		private readonly Secret     _mine;
		private readonly bool       _disposeMine;
		/// <summary>
		/// This is the context that was current when the instance was created; Dispose restores it.
		/// </summary>
		private readonly Secret     _previous;

		private static Secret _current
		{
			get { return s_state.Value; }
			set { s_state.Value = value; }
		}

		/// <summary>
		/// You can set this provider to provide application specific overrides for the context - E.G. you may
		/// want a different secret context for different threads. If this is set and returns a secret then the
		/// scoped context is ignored.
		/// </summary>
		public static Func<Secret> OpContextProvider { private get; set; }

		private static Secret getSecret()
		{
			var op = OpContextProvider;
			return op?.Invoke() ?? _current;
		}

		public static bool InContext { get { return getSecret() != null; } }

		/// <summary>
		/// Constructor for the SecretSerializerXmlContext
		/// </summary>
		/// <param name="secret">The secret to be used for the secure serialization
		/// <remarks>Note that the secret won't be disposed when this context is disposed</remarks>
		/// </param>
		public SecretSerializerXmlContext(Secret secret) : this(secret, false) { }

		/// <summary>
		/// Constructor for the SecretSerializerXmlContext
		/// </summary>
		/// <param name="secret">The secret to be used for the secure serialization
		/// </param>
		/// <param name="disposeSecret">True if the secret should be dispose when this context is
		/// disposed.</param>
		public SecretSerializerXmlContext(Secret secret, bool disposeSecret)
		{
			// The outer context is saved before it is replaced, which is what lets nested scopes
			// restore correctly.
			this._previous = _current;
			_current = _mine = secret;
			this._disposeMine = disposeSecret;
		}

		/// <summary>
		/// Tests if a string input is "protected" how we would save it when we have a context.
		/// </summary>
		/// <param name="input">The input string</param>
		/// <returns>True if it was.</returns>
		public static bool IsProtected(string input)
		{
			// Only the text prefix is checked; the context is not consulted and the rest of the
			// string is not validated.
			return input != null && input.StartsWith(protPrefix);
		}

		/// <summary>
		/// Deserializes a specified string in the current deserialization context.
		/// </summary>
		/// <param name="input">The string to deserialize.</param>
		/// <returns>A Secret object representing the string.</returns>
		/// <remarks>
		/// If a secret context is available, the function checks to see whether the
		/// string is prefixed with "//PROTECTEDDATA/". If it is, the function assumes
		/// that the rest of the string was serialized in the current serialization context.
		/// If there is no context or the string is not prefixed, the function creates a secret
		/// from the string directly.
		/// </remarks>
		public static Secret FromString(string input)
		{
			if (input == null) return null;
			// An empty string yields an empty Secret rather than null, so empty and null values
			// stay distinct.
			if (input == string.Empty) return new Secret();
			Secret cs = getSecret();

			Secret result;
			// Without a context, or without the prefix, the input is read as plain text, including
			// any prefix.
			if (cs != null && input.StartsWith(protPrefix))
			{
				// The prefix is stripped, the rest is base64-decoded and loaded as aesEncrypt
				// data, then decrypted with the context secret.
				result = 
					Secret.FromByteArray(Convert.FromBase64String(input.Substring(protPrefix.Length)), SecretProtection.aesEncrypt)
						.Unprotect(cs);
			}
			else
			{
				result = Secret.FromString(input);
			}
			// Whichever branch produced it, every result is re-protected to the shared level from
			// SecretSerializerProtected.
			result.Protect(SecretSerializerProtected.ProtectionForNewSecrets);
			return result;
		}

		/// <summary>
		/// Deserializes a specified byte array in the current deserialization context.
		/// </summary>
		/// <param name="data">The byte array to deserialize.</param>
		/// <returns>A Secret object representing the byte array.</returns>
		/// <remarks>
		/// If a secret context is available, the function checks to see whether the
		/// data is prefixed with "//PROTECTEDDATA/". If it is, the function assumes
		/// that the rest of the data was serialized in the current serialization context.
		/// If there is no context or the data is not prefixed, the function creates a secret
		/// from the data directly.
		/// </remarks>
		public static Secret FromBinary(byte[] data)
		{
			if (data == null) return null;
			Secret cs = getSecret();

			Secret result;
			// Both a context and the binary prefix are required; otherwise the whole array, prefix
			// included, is taken as raw unprotected bytes.
			if (cs != null && CryptoUtil.StartsWith(data, binaryPrefix))
			{
				// The offset and count skip the prefix. For a 60-byte input with the 12-byte
				// prefix, the encrypted payload is the remaining 48 bytes, starting at index 12.
				result = 
					Secret.FromByteArray(data, binaryPrefix.Length, data.Length - binaryPrefix.Length, SecretProtection.aesEncrypt)
						.Unprotect(cs);
			}
			else
			{
				result = Secret.FromByteArray(data, SecretProtection.none);
			}

			result.Protect(SecretSerializerProtected.ProtectionForNewSecrets);
			return result;
		}

		/// <summary>
		/// Deserializes a specified XML string in the current deserialization context.
		/// </summary>
		/// <param name="xmlString">The XML string to deserialize.</param>
		/// <returns>A Secret object representing the string.</returns>
		/// <remarks>
		/// If the XML string contains a colon, it is read as a secret XML string.
		/// Otherwise the function assumes that the string is a base-64 encoded array of bytes
		/// and calls FromBinary to deserialize it in the current context.
		/// </remarks>
		public static Secret FromXmlString(string xmlString)
		{
			if (xmlString == null) return null;
			// The buffer is declared outside the try so the finally can clear the decoded bytes
			// whether decoding succeeds or fails.
			byte[] bytes = null;
			try
			{
				// A colon never appears in base64 text, so its presence separates Secret's XML
				// string form from the base64 binary form.
				if (xmlString.IndexOf(':') != -1)
					return Secret.FromXmlString(xmlString);
				else
				{
					bytes = Convert.FromBase64String(xmlString);
					return SecretSerializerXmlContext.FromBinary(bytes);
				}
			}
			finally
			{
				Secret.Zeroize(bytes);
			}
		}

		/// <summary>
		/// Serializes the secret to an unprotected string in the current serialization context.
		/// </summary>
		/// <param name="secret">The Secret object to serialize.</param>
		/// <returns>A string representing the secret object.</returns>
		/// <remarks>
		/// If there is a secret context available, the function prefixes the result string with "//PROTECTEDDATA/" and encrypts 
		/// the string with the current serialization context. If thecontext is invalid or unavailable then it is the caller's responsibility to ensure that the 
		/// secret does not need to be protected, or that the caller manages it externally. i.e. the returned string is no more secure than the
		/// secret object it represents.
		/// </remarks>
		public static string ToUnprotectedString(Secret secret)
		{
			if (secret == null) return null;
			// The method works on a copy so the caller's secret keeps its protection; the copy is
			// disposed on every path.
			using (Secret copy = secret.Copy())
			{
				Secret cs = getSecret();
				if (cs == null)
				{
					// Force into non-protected form.
					copy.Unprotect();
					// With no context, the result is the plain value.
					return copy.ToUnprotectedString();
				}
				// With a context, the copy is encrypted with the context secret and tagged with
				// the text prefix, which is the form FromString decrypts.
				copy.Protect(SecretProtection.aesEncrypt, cs);
				return protPrefix + Convert.ToBase64String(copy.ToArray()); 
			}
		}

		public static byte[] ToBinary(Secret secret, SecretProtection contextlessProtection)
		{
			if (secret == null) return null;
			using (Secret copy = secret.Copy())
			{
				Secret cs = getSecret();
				if (cs != null)
				{
					// Building the prefixed base64 text and decoding it yields binaryPrefix
					// followed by the encrypted bytes, which is the layout FromBinary expects.
					return Convert.FromBase64String(
						protPrefix + Convert.ToBase64String(copy.Protect(SecretProtection.aesEncrypt, cs).ToArray()));
				}

				// Without a context, the copy is brought to contextlessProtection: it is
				// unprotected for none and protected otherwise. A copy already at that level is
				// written unchanged.
				if (copy.Protection != contextlessProtection)
				{
					if (contextlessProtection == SecretProtection.none) copy.Unprotect();
					else copy.Protect(contextlessProtection);
				}
				return copy.ToArray();
			}
		}

		/// <summary>
		/// Serializes the secret to a protected string in the current serialization context.
		/// </summary>
		/// <param name="secret">The Secret object to serialize.</param>
		/// <param name="contextlessProtection">The desired protection if there is no
		/// context.</param>
		/// <returns>A string representing the secret object.</returns>
		/// <remarks>
		/// If there is a secret context available, the function prefixes the result string with "//PROTECTEDDATA/" and encrypts 
		/// the string with the current serialization context. If the context is invalid or unavailable then it is the caller's responsibility to ensure that the 
		/// secret does not need to be protected, or that the caller manages it externaly. i.e. the returned string is no more secure than the
		/// secret object it represents.
		/// </remarks>
		public static string ToXmlString(Secret secret, SecretProtection contextlessProtection) 
		{
			// The current context is read once here and passed on.
			return ToXmlString(secret, contextlessProtection, getSecret());
		}

		/// <summary>
		/// Passing the context secret explicitly lets a caller encrypt with a key other than the
		/// current scope; a null csecret gives the contextless form.
		/// </summary>
		public static string ToXmlString(Secret secret, SecretProtection contextlessProtection, Secret csecret) 
		{
			if (secret == null) return null;
			using (Secret copy = secret.Copy())
			{
				if (csecret != null)
				{
					// The result contains no colon. FromXmlString therefore base64-decodes it into
					// binaryPrefix plus the encrypted bytes, which FromBinary then decrypts;
					// FromString reads the same text directly.
					return protPrefix + Convert.ToBase64String(
						copy.Protect(SecretProtection.aesEncrypt, csecret).ToArray()); 
				}

				if (copy.Protection != contextlessProtection)
				{
					if (contextlessProtection == SecretProtection.none) copy.Unprotect();
					else copy.Protect(contextlessProtection);
				}
				return copy.ToXmlString();
			}
		}

		/// <summary>
		/// Implements the IDisposable interface. 
		/// </summary>
		/// <remarks>
		/// Object instances of this class need to be disposed to restore the previous
		/// serialization context. The disposing is best done within a using block to
		/// guarantee that it will be called even if there is an exception.
		/// </remarks>
		public void Dispose()
		{
			// The outer context is restored before the secret is disposed; disposing scopes out of
			// order would restore a stale context.
			_current = this._previous;
			// The context secret is disposed only when the instance was created with disposeSecret
			// set to true.
			if (this._mine != null && this._disposeMine) this._mine.Dispose();
		}
	}
}
