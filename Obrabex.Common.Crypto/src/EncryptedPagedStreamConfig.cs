using System;

namespace Obrabex.Common.Crypto
{
	/// <summary>
	/// Settings of an EncryptedPagedStream: page size, per-page integrity and header alignment.
	/// Reading a stream overwrites them with the values found in its header.
	/// </summary>
	public class EncryptedPagedStreamConfig
	{
		public EncryptedPagedStreamConfig()
		{
			PageSize = 4096;
			Integrity = true;
			AlignHeader = 0;
		}

		/// <summary>
		/// Plaintext bytes per page; a multiple of the AES block size.
		/// </summary>
		public int PageSize { get; set; }

		/// <summary>
		/// Adds an HMAC to every page.
		/// </summary>
		public bool Integrity { get; set; }

		/// <summary>
		/// When not 0, the header is padded so the first page starts at a multiple of this value.
		/// </summary>
		public int AlignHeader { get; set; }

		/// <summary>
		/// Bytes a stored page adds to its ciphertext: the IV, and the HMAC when integrity is on.
		/// </summary>
		public int PageOverheadBytes
		{
			get { return EncryptedPagedStream.IvSize + (Integrity ? EncryptedPagedStream.HmacSize : 0); }
		}

		public EncryptedPagedStreamConfig Clone()
		{
			return (EncryptedPagedStreamConfig)MemberwiseClone();
		}
	}
}
