// Stand-in for Akavache.Sqlite3.Internal.SQLiteException: the cache's store cannot be read or written.
using System;

namespace Akavache.Sqlite3.Internal
{
	public class SQLiteException : Exception
	{
		public SQLiteException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
