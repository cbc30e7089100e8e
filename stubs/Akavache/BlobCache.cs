// Stand-in for Akavache's static BlobCache: the application name, the date kind and the user cache.
using System;
using System.IO;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;

namespace Akavache
{
	public static class BlobCache
	{
		private static readonly object s_lock = new object();
		private static IBlobCache s_userAccount;

		public static string ApplicationName { get; set; }

		/// <summary>The kind every date read back from a cache is given (none: as written).</summary>
		public static DateTimeKind? ForcedDateTimeKind { get; set; }

		/// <summary>The user's cache; unless one is set, a file cache in the app's data folder under ApplicationName.</summary>
		public static IBlobCache UserAccount
		{
			get
			{
				lock (s_lock)
				{
					return s_userAccount ??= new JsonFileBlobCache(Path.Combine(
						Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ApplicationName, "BlobCache"));
				}
			}
			set
			{
				lock (s_lock)
				{
					s_userAccount = value;
				}
			}
		}

		/// <summary>Writes out and lets go of the user cache; the next use of UserAccount opens it again.</summary>
		public static Task Shutdown()
		{
			IBlobCache cache;
			lock (s_lock)
			{
				cache = s_userAccount;
				s_userAccount = null;
			}

			return cache == null ? Task.CompletedTask : cache.Flush().ToTask();
		}
	}
}
