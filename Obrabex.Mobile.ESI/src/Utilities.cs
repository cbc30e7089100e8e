/*
 * Picks connection options whose client type matches the device OS.
 */
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Sdx.ClientServer;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CommonData;

namespace Obrabex.Mobile.ESI
{
	public static class Utilities
	{
		public static ServiceConnectionOptions GetDefaultServiceConnectionOptions (DeviceOS deviceOS)
		{
			switch (deviceOS)
			{
				case DeviceOS.Windows: return new ServiceConnectionOptions(ClientType.MobileWin);
				case DeviceOS.iOS: return new ServiceConnectionOptions(ClientType.MobileiPhone);
				case DeviceOS.Android: return new ServiceConnectionOptions(ClientType.MobileAndroid);
				// Any OS without its own case falls back to the generic mobile client type.
				default: return new ServiceConnectionOptions(ClientType.MobileGeneric);
			}
		}
	}
}
