// Stand-in for Akavache.Sqlite3's Registrations: starts the caches for an application.
namespace Akavache
{
	public static class Registrations
	{
		public static void Start(string applicationName)
		{
			BlobCache.ApplicationName = applicationName;
		}
	}
}
