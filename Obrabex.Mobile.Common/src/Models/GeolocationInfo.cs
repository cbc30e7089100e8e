/*
 * Location details for an IP address, with coordinates held as float.
 */
namespace Obrabex.Mobile.Common.Models
{
    public class GeolocationInfo
    {
        public string IPAddress { get; set; }
        public string CountryCode { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string City { get; set; }
        public string Postal { get; set; }
        public float Latitude { get; set; }
        public float Longitude { get; set; }

        /// <summary>
        /// Only the address, region name and country code appear here; null values print as empty,
        /// for example "Location:  (,)".
        /// </summary>
        public override string ToString()
        {
            return $"Location: {IPAddress} ({RegionName},{CountryCode})";
        }
    }
}
