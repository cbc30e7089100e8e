/*
 * Holds the result of an IP geolocation lookup and converts it to and from a compact
 * pipe-delimited string. Parse reads the fields by position, and ToString writes them in the same
 * order while capping the total length at 95 characters. GetLocationString builds a separate
 * human-readable form for display.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    [Serializable]
    public class GeoLocationInfo
    {
        public string IPAddress { get; set; }
        public string CountryCode { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string City { get; set; }
        public string Postal { get; set; }
        public float Latitude { get; set; }
        public float Longitude { get; set; }

        public static GeoLocationInfo Parse(string geo)
        {
            if (geo == null) { return null; }
            GeoLocationInfo geoInfo = new GeoLocationInfo();

            // max 7
            string[] geoinfo = geo.Split('|');
            geoInfo.IPAddress = geoinfo.Length > 0 ? geoinfo[0] : null;
            geoInfo.CountryCode = geoinfo.Length > 1 ? geoinfo[1] : null;
            geoInfo.RegionCode = geoinfo.Length > 2 ? geoinfo[2] : null;
            geoInfo.RegionName = geoinfo.Length > 3 ? geoinfo[3] : null;
            geoInfo.City = geoinfo.Length > 4 ? geoinfo[4] : null;
            geoInfo.Postal = geoinfo.Length > 5 ? geoinfo[5] : null;
            float f;
            if (geoinfo.Length > 6 && float.TryParse(geoinfo[6], out f)) { geoInfo.Latitude = f; }
            if (geoinfo.Length > 7 && float.TryParse(geoinfo[7], out f)) { geoInfo.Longitude = f; }
            return geoInfo;
        }

        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            // add 8 possible max cookie value needs to fit within 100 chars
            List<string> vals = new List<string>();
            vals.Add(conv(IPAddress));
            vals.Add(conv(CountryCode));
            vals.Add(conv(RegionCode));
            vals.Add(conv(RegionName));
            vals.Add(conv(City));
            vals.Add(conv(Postal));
            // Coordinates are written only when both are non-zero, whereas GetLocationString shows
            // them when either one is.
            if (Latitude != 0 && Longitude != 0)
            {
                vals.Add(Latitude.ToString("F2"));
                vals.Add(Longitude.ToString("F2"));
            }

            foreach (string snap in vals)
            {
                // Stops at the first value that would push the length past 95, dropping it and
                // every later value. Example: with 90 characters already written, an 11-character
                // city needs 90 + 1 + 11 = 102, so the output ends there.
                if (sb.Length + (sb.Length > 0 ? 1 : 0) + snap.Length > 95) // need to allow 5 chars padding for quotes and 'geo='
                {
                    // we will just ignore the rest
                    break;
                }

                if (sb.Length > 0) { sb.Append("|"); }
                sb.Append(snap);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps null to empty and shortens anything over 25 characters to its first 22 plus "...",
        /// which is 25 in total. Replacing '|' with a space keeps each value inside one field, so
        /// Parse reads the positions back correctly.
        /// </summary>
        private string conv(string code)
        {
            if (code == null) { return string.Empty; }
            if (code.Length > 25) { code = code.Substring(0, 22) + "..."; }
            if (code.IndexOf('|') != -1) { return code.Replace('|', ' '); }
            return code;
        }

        /// <summary>
        /// For UI presentation Any null or empty values are ignored.
        /// </summary>
        /// <returns></returns>
        public string GetLocationString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            foreach (string val in new string[] { City, RegionName, RegionCode, Postal, CountryCode })
            {
                if (!string.IsNullOrEmpty(val))
                {
                    if (sb.Length > 0) { sb.Append(", "); }
                    sb.Append(val);
                }
            }

            // now lat/long - only if non-zero
            if (Latitude != 0f || Longitude != 0f)
            {
                if (sb.Length > 0) { sb.Append(" "); }
                sb.AppendFormat(System.Globalization.CultureInfo.InvariantCulture, "({0:F2};{1:F2})", Latitude, Longitude);
            }

            return sb.ToString();
        }
    }
}
