/*
 * Defines the exceptions the container raises. An abstract base lets callers catch every container
 * failure in one place, and derived types stand for a missing key, corrupt data and an unsupported
 * format. ContainerMustUnderstandException is a narrower kind of format failure. Every type has
 * the usual four constructors, and the parameterless ones supply a default message.
 */
using System;
using System.Runtime.Serialization;

namespace Obrabex.Sdx.Container
{
	/// <summary>
	/// Abstract, so only the specific subtypes can be thrown. The Serializable attribute together
	/// with the protected serialization constructor lets instances be rebuilt by runtime
	/// serialization.
	/// </summary>
	[Serializable]
	public abstract class ContainerException : Exception
	{
		public ContainerException()
		{
		}

		public ContainerException(string message) : base(message)
		{
		}

		public ContainerException(string message, Exception inner) : base(message, inner)
		{
		}

		/// <summary>
		/// This constructor is needed so a [Serializable] exception can be restored from
		/// SerializationInfo; it only forwards to Exception.
		/// </summary>
		protected ContainerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class KeyNotAvailableException : ContainerException
	{
		/// <summary>
		/// Without a message argument, callers get this default text.
		/// </summary>
		public KeyNotAvailableException() : base("Cryptographic key is not available")
		{
		}

		public KeyNotAvailableException(string message) : base(message)
		{
		}

		public KeyNotAvailableException(string message, Exception inner) : base(message, inner)
		{
		}

		protected KeyNotAvailableException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class ContainerCorruptedException : ContainerException
	{
		public ContainerCorruptedException() : base("Container data is corrupted")
		{
		}

		public ContainerCorruptedException(string message) : base(message)
		{
		}

		public ContainerCorruptedException(string message, Exception inner) : base(message, inner)
		{
		}

		protected ContainerCorruptedException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	[Serializable]
	public class UnsupportedContainerFormatException : ContainerException
	{
		public UnsupportedContainerFormatException() : base("This container format is not supported")
		{
		}

		public UnsupportedContainerFormatException(string message) : base(message)
		{
		}

		public UnsupportedContainerFormatException(string message, Exception inner) : base(message, inner)
		{
		}

		protected UnsupportedContainerFormatException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}

	/// <summary>
	/// Because it derives from UnsupportedContainerFormatException, a catch for that type also
	/// catches this one.
	/// </summary>
	[Serializable]
	public class ContainerMustUnderstandException : UnsupportedContainerFormatException
	{
		/// <summary>
		/// The default text asks the user to upgrade, while the message-taking constructors let the
		/// caller replace it.
		/// </summary>
		public ContainerMustUnderstandException() : base("This container was created by a more recent version of the software. Please upgrade.")
		{
		}

		public ContainerMustUnderstandException(string message) : base(message)
		{
		}

		public ContainerMustUnderstandException(string message, Exception inner) : base(message, inner)
		{
		}

		protected ContainerMustUnderstandException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
