/*
 * Answers the container's requests for data and header keys, either from one fixed secret or from
 * caller callbacks. In the fixed-secret form, each request returns the result of Copy on the
 * stored value, and Dispose releases that stored value. The callback forms only forward
 * requests and hold no secret of their own.
 */
using System;

namespace Obrabex.Sdx.Container
{
	public class ContainerKeyRetrieval : IKeyRetrieval, IDisposable
	{
		public ContainerKeyRetrieval(Common.Crypto.Secret secret, bool ownsSecret = true)
		{
			_ownsSecret = ownsSecret;
			// A null secret throws NullReferenceException here. Dispose always disposes the stored
			// value returned by Copy; ownsSecret only decides whether it also drops the reference.
			_secret = secret.Copy();

			// The lambdas read _secret when they are called, so after a Dispose without ownership
			// they return null.
			_getDataKey = (c, o, e, s) =>	// Copies the secret on each read to use it in SymmetricAlgorithm
			{
				return _secret?.Copy();
			};

			_getHeaderKey = (c, o, e, s) =>	{ return _secret?.Copy(); };	// Copies the secret on each read to use it in SymmetricAlgorithm
		}

		public ContainerKeyRetrieval(Func<IContainer, KeyOperation, EncryptionAlgorithmId, IStreamInfo, Common.Crypto.Secret> getDataKey,
			Func<IContainer, KeyOperation, EncryptionAlgorithmId, TransactionHeader, Common.Crypto.Secret> getHeaderKey)
		{
			// Both callbacks are required in this form; a null one throws ArgumentNullException at
			// once.
			_getDataKey = getDataKey ?? throw new ArgumentNullException(nameof(getDataKey));
			_getHeaderKey = getHeaderKey ?? throw new ArgumentNullException(nameof(getHeaderKey));
		}

		/// <summary>
		/// One callback serves both kinds of request, and the stream info or transaction header is
		/// discarded. A null getKey is accepted here and only fails when a key is requested.
		/// </summary>
		public ContainerKeyRetrieval(Func<IContainer, KeyOperation, EncryptionAlgorithmId, Common.Crypto.Secret> getKey)
		{
			_getDataKey = (c, o, e, i) => getKey(c, o, e);
			_getHeaderKey = (c, o, e, t) => getKey(c, o, e);
		}

		public Common.Crypto.Secret GetDataKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, IStreamInfo streamInfo)
		{
			return _getDataKey?.Invoke(container, operation, encrAlgorithm, streamInfo);
		}

		public Common.Crypto.Secret GetHeaderKey(IContainer container, KeyOperation operation, EncryptionAlgorithmId encrAlgorithm, TransactionHeader transactionHeader)
		{
			return _getHeaderKey?.Invoke(container, operation, encrAlgorithm, transactionHeader);
		}

		public void Dispose()
		{
			if (_ownsSecret)
				_secret?.Dispose();
			else
			{
				_secret?.Dispose();
				_secret = null;
			}
		}

		private readonly bool _ownsSecret;
		private readonly Func<IContainer, KeyOperation, EncryptionAlgorithmId, IStreamInfo, Common.Crypto.Secret> _getDataKey;
		private readonly Func<IContainer, KeyOperation, EncryptionAlgorithmId, TransactionHeader, Common.Crypto.Secret> _getHeaderKey;
		private Common.Crypto.Secret _secret;
	}
}
