using Obrabex.Common.Crypto;
using Obrabex.Sdx.Container;

namespace Obrabex.Mobile.ESI
{
	// We can reduce the re-auth reqests by holding onto the key material obtained during seal or unseal
	internal class KeyManager : IKeyRetrieval
	{
		Secret _key;

		public KeyManager(Secret key)
		{
			_key = key.Copy();
		}

		public Secret GetDataKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, IStreamInfo streamInfo)
		{
			// this is hit when attachments and message body get seal called on them
			return _key.Copy();
		}

		public Secret GetHeaderKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, TransactionHeader transactionHeader)
		{
			// This is hit when we seal()
			return _key.Copy();
		}
	}
}
