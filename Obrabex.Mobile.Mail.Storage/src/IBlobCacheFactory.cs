/*
 * Hands out an Akavache blob cache and lets callers discard it.
 */
namespace Obrabex.Mobile.Mail.Storage
{
	using Akavache;

	public interface IBlobCacheFactory
	{
		IBlobCache GetCache();
		void ResetCache();
	}
}
