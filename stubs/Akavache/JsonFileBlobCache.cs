// Stand-in for Akavache's persistent (SQLite) blob cache: keeps every object as JSON (Newtonsoft), all of a
// cache in one file in the folder it is given, written out on every change.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using Akavache.Sqlite3.Internal;
using Newtonsoft.Json;

namespace Akavache
{
	public class JsonFileBlobCache : IBlobCache
	{
		private readonly string _file;
		private readonly object _lock = new object();
		private Dictionary<string, Entry> _entries;

		public JsonFileBlobCache(string folder)
		{
			_file = Path.Combine(folder, "blobs.json");
		}

		public IObservable<Unit> InsertObject<T>(string key, T value)
		{
			lock (_lock)
			{
				Entries[key] = new Entry { TypeName = typeof(T).FullName, Json = JsonConvert.SerializeObject(value, Settings) };
				Save();
			}

			return Observable.Return(Unit.Default);
		}

		public IObservable<T> GetObject<T>(string key)
		{
			lock (_lock)
			{
				return Entries.TryGetValue(key, out var entry)
					? Observable.Return(JsonConvert.DeserializeObject<T>(entry.Json, Settings))
					: Observable.Throw<T>(new KeyNotFoundException($"The given key '{key}' was not present in the cache."));
			}
		}

		public IObservable<IEnumerable<T>> GetAllObjects<T>()
		{
			lock (_lock)
			{
				return Observable.Return(Entries.Values
					.Where(e => e.TypeName == typeof(T).FullName)
					.Select(e => JsonConvert.DeserializeObject<T>(e.Json, Settings))
					.ToList()
					.AsEnumerable());
			}
		}

		public IObservable<Unit> Invalidate(string key)
		{
			lock (_lock)
			{
				if (Entries.Remove(key))
				{
					Save();
				}
			}

			return Observable.Return(Unit.Default);
		}

		public IObservable<Unit> Flush()
		{
			lock (_lock)
			{
				if (_entries != null)
				{
					Save();
				}
			}

			return Observable.Return(Unit.Default);
		}

		private static JsonSerializerSettings Settings => new JsonSerializerSettings
		{
			DateTimeZoneHandling = BlobCache.ForcedDateTimeKind switch
			{
				DateTimeKind.Utc => DateTimeZoneHandling.Utc,
				DateTimeKind.Local => DateTimeZoneHandling.Local,
				_ => DateTimeZoneHandling.RoundtripKind
			}
		};

		private Dictionary<string, Entry> Entries
		{
			get
			{
				if (_entries == null)
				{
					try
					{
						_entries = File.Exists(_file)
							? JsonConvert.DeserializeObject<Dictionary<string, Entry>>(File.ReadAllText(_file)) ?? new Dictionary<string, Entry>()
							: new Dictionary<string, Entry>();
					}
					catch (Exception e) when (e is IOException || e is JsonException)
					{
						throw new SQLiteException($"Cannot read the cache {_file}", e);
					}
				}

				return _entries;
			}
		}

		private void Save()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(_file));
				var temp = _file + ".tmp";
				File.WriteAllText(temp, JsonConvert.SerializeObject(_entries));
				File.Move(temp, _file, true);
			}
			catch (IOException e)
			{
				throw new SQLiteException($"Cannot write the cache {_file}", e);
			}
		}

		private class Entry
		{
			public string TypeName { get; set; }

			public string Json { get; set; }
		}
	}
}
