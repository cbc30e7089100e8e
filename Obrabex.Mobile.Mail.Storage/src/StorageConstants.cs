/*
 * Holds connection text for an in-memory database with a shared cache.
 */
namespace Obrabex.Mobile.Mail.Storage
{
	public static class StorageConstants
	{
		public const string InMemoryCachePath = "memory;mode=memory;cache=shared";
	}
}
