/*
 * Declares key lookups for data streams and for transaction headers, each told whether the key
 * will encrypt or decrypt.
 */
using Obrabex.Common.Crypto;

namespace Obrabex.Sdx.Container
{
	public enum KeyOperation
	{
		Encrypt,
		Decrypt
	}

	public interface IKeyRetrieval
	{
		Secret GetDataKey(IContainer container,
			KeyOperation operation,
			EncryptionAlgorithmId encrAlgorithm,
			IStreamInfo streamInfo);

		Secret GetHeaderKey(IContainer container,
			KeyOperation operation,
			EncryptionAlgorithmId encrAlgorithm,
			TransactionHeader transactionHeader);
	}
}
