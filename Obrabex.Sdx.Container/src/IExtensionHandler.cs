/*
 * Declares a per-extension callback that gets the container, header, type, encryption flag and
 * data.
 */
namespace Obrabex.Sdx.Container
{
	public interface IExtensionHandler
	{
		bool ProcessExtension(IContainer container, TransactionHeader transactionHeader, short extensionType, bool encrypted, byte[] data);
	}
}
