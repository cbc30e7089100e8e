/*
 * Lets a caller handle container extensions through one callback that returns true once it has
 * dealt with the data. When there is no callback or it returns false, extension type -1 is still
 * accepted and every other type is reported as not handled.
 */
namespace Obrabex.Sdx.Container
{
	public class ContainerExtensionHandler : IExtensionHandler
	{
		public delegate bool ProcessExtensionCallback(IContainer container, TransactionHeader transactionHeader, short extensionType, bool encrypted, byte[] data);

		private readonly ProcessExtensionCallback _callback;

		public ContainerExtensionHandler(ProcessExtensionCallback handler)
		{
			_callback = handler;
		}

		bool IExtensionHandler.ProcessExtension(IContainer container, TransactionHeader transactionHeader,
												 short extensionType, bool encrypted, byte[] data)
		{
			if (_callback != null && _callback(container, transactionHeader, extensionType, encrypted, data))
				return true;

			switch (extensionType)
			{
				case -1:
					return true;    // Means 'must learn', but we've done it already

				default:
					return false;
			}
		}
	}
}
