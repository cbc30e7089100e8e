/*
 * Records a sync token and its last sync time; the two-argument constructor maps lastUpdated to
 * LastSync.
 */
namespace Obrabex.Mobile.Mail.Storage.models
{
	using System;

	internal class SyncState
	{
		public SyncState()
		{
		}

		public SyncState(string token, DateTime lastUpdated)
		{
			Token = token;
			LastSync = lastUpdated;
		}

		public int Id { get; set; }

		public DateTime LastSync { get; set; }

		public string Token { get; set; }
	}
}
