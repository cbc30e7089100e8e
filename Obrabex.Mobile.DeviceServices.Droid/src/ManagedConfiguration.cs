/*
 * Captures three managed app restriction values from an Android Bundle and returns them by the
 * same key strings. The private constructor leaves CreateFromAppRestrictions as the only way to
 * build an instance, and the values are read-only afterwards.
 */
using Android.OS;

namespace Obrabex.Mobile.DeviceServices.Droid
{
    public class ManagedConfiguration
    {
        private ManagedConfiguration(string obrabexId, string esiServer, string exchangeServer)
        {
            ObrabexId = obrabexId;
            EsiServer = esiServer;
            ExchangeServer = exchangeServer;
        }

        /// <summary>
        /// appRestrictions must not be null, since ContainsKey is called on it directly.
        /// </summary>
        public static ManagedConfiguration CreateFromAppRestrictions(Bundle appRestrictions)
        {
            string obrabexId = null;
            string esiServer = null;
            string exchangeServer = null;

            // Keys absent from the bundle leave the value null rather than failing.
            if (appRestrictions.ContainsKey("SDX_OBRABEX_ID"))
            {
                obrabexId = appRestrictions.GetString("SDX_OBRABEX_ID");
            }

            if (appRestrictions.ContainsKey("SDX_ESI_SERVER"))
            {
                esiServer = appRestrictions.GetString("SDX_ESI_SERVER");
            }

            if (appRestrictions.ContainsKey("SDX_EXCHANGE_SERVER"))
            {
                exchangeServer = appRestrictions.GetString("SDX_EXCHANGE_SERVER");
            }

            return new ManagedConfiguration(obrabexId, esiServer, exchangeServer);
        }

        public string GetConfigValue(string key)
        {
            // Lookup uses the same key names as the bundle; any other key returns null.
            switch (key)
            {
                case "SDX_OBRABEX_ID":
                    return ObrabexId;
                case "SDX_ESI_SERVER":
                    return EsiServer;
                case "SDX_EXCHANGE_SERVER":
                    return ExchangeServer;
                default:
                    return null;
            }
        }

        public string ObrabexId { get; }
        public string EsiServer { get; }
        public string ExchangeServer { get; }
    }
}
