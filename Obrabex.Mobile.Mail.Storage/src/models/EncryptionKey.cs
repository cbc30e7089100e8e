/*
 * Stores a wrapped key record built from a KeyInfo.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	using System;

	using Obrabex.Mobile.Common.Contracts;

	internal class EncryptionKey
	{
		/// <summary>
		/// KeyInfo.Id goes to KeyId, not Id, and EncryptedKEK goes to KEK; Id is left at 0.
		/// </summary>
		public static EncryptionKey Create(KeyInfo keyInfo)
		{
			return new EncryptionKey()
			{
				KeyId = keyInfo.Id,
				Algorithm = keyInfo.Algorithm,
				KEK = keyInfo.EncryptedKEK,
				WrappedKey = keyInfo.WrappedKey,
				NotAfterUtc = keyInfo.NotAfterUtc
			};
		}

		public int Id { get; set; }

		public string KeyId { get; set; }

		public byte[] WrappedKey { get; set; }

		public byte[] KEK { get; set; }

		public int Algorithm { get; set; }

		public DateTime NotAfterUtc { get; set; }
	}
}
