/*
 * Lists token type names as string constants; SsoDirect alone is a static field rather than a
 * const, so its value is read at run time instead of compiled into callers.
 */
namespace Obrabex.Sdx.ClientServer.CommonData
{
	public static class TokenTypes
	{
		public const string Full = "Full";
		public static string SsoDirect = "SsoDirect";
		public const string ViaSSO = "ViaSSO";
		public const string Refresh = "Refresh";
		public const string ViaRefresh = "ViaRefresh";
		public const string None = "None";
		public const string ServiceAuth = "ServiceAuth";
		public const string WebReader = "WebReader";
		public const string FederationProxy = "FederationProxy";
		public const string Restricted = "Restricted";		
	}
}
