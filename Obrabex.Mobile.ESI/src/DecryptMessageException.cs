using Obrabex.Mobile.Common.Exceptions;
using System;

namespace Obrabex.Mobile.ESI
{
	/// <summary>
	/// Exception for when the encrypted message fails to decrypt.
	/// </summary>
	public class DecryptMessageException : AccessPackageException
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="DecryptMessageException"/> class.
		/// </summary>
		/// <param name="mediaId">The media id of the invalid package.</param>
		/// <param name="message">Exception message.</param>
		public DecryptMessageException(string mediaId, string message)
			: this(mediaId, message, null)
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="DecryptMessageException"/> class.
		/// </summary>
		/// <param name="mediaId">The media id of the invalid package.</param>
		/// <param name="message">Exception message.</param>
		/// <param name="inner">Inner exception.</param>
		public DecryptMessageException(string mediaId, string message, Exception inner)
			: base(mediaId, false, message, inner)
		{
		}
	}
}
