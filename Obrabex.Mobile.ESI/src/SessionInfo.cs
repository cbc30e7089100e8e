/*
 * Persists a session snapshot (sync times, account info, policies) as UTF-8 JSON in device storage
 * under one fixed key, with a process-wide static copy in front of it. GetCached returns that copy
 * if set, otherwise reads and deserializes the stored file and caches it; SetCached writes or
 * deletes the file and updates the copy to match. Both log a warning and rethrow on any failure.
 */
using System.IO;
using System;
using System.Runtime.Serialization.Json;
using Obrabex.Sdx.ClientServer;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text;

namespace Obrabex.Mobile.ESI
{
	internal class SessionInfo
	{
		/// <summary>
		/// Shared by all callers; once set, GetCached never touches storage again until SetCached
		/// replaces or clears it.
		/// </summary>
		private static SessionInfo _cache;


		public static SessionInfo Deserialize (byte[] input)
		{
			return JsonConvert.DeserializeObject<SessionInfo>(Encoding.UTF8.GetString(input));
		}

		public static async Task<SessionInfo> GetCached (IDeviceStorage deviceStorage, ILogger logger)
		{
			try
			{
				if (_cache != null)
				{
					return _cache;
				}

				var key = new StorageKey(StorageType.Data, "_sessioninfo");

				if (deviceStorage.GetInfo(key).Exists)
				{
					using (var fileStream = deviceStorage.Open(key, StorageOpenFlags.Read))
					using (var ms = new MemoryStream())
					{
						await fileStream.CopyToAsync(ms);
						_cache = Deserialize(ms.ToArray());
						return _cache;
					}
				}

				// Nothing is cached here, so a later call checks storage again.
				return null; //no session info saved!
			}
			catch (Exception exception)
			{
				logger.LogWarning(LogEventCodes.FailedToReadSessionInfo, exception, "Failed to read session info from cache");
				throw;
			}
		}

		public static void SetCached (SessionInfo newSession, IDeviceStorage deviceStorage, ILogger logger)
		{
			try
			{
				var key = new StorageKey(StorageType.Data, "_sessioninfo");

				// Passing null clears both the stored file and the in-memory copy.
				if (newSession == null)
				{
					deviceStorage.Delete(key);
					_cache = null;
					return;
				}


				using (var fileStream = deviceStorage.Open(key, StorageOpenFlags.Create))
				using (var writer = new BinaryWriter(fileStream))
				{
					// The byte-array overload writes the raw JSON bytes with no length prefix, so
					// Deserialize can read the whole file back as text.
					writer.Write(newSession.Serialize());
				}

				_cache = newSession;
			}
			catch (Exception exception)
			{
				logger.LogWarning(LogEventCodes.FailedToSaveSessionInfo, exception, "Failed to save session info to cache");
				throw;
			}
		}

		public byte[] Serialize ()
		{
			return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(this));
		}

		public DateTime NextSyncUtc { get; set; }
		public UserAccountInfo AccountInfo { get; set; }
		public PolicyCache Policies { get; set; }
		public DateTime? LastSyncUtc { get; set; }
	}
}
