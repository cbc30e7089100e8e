/*
 * Shapes feature toggle data: each feature has a name and, per platform, a server string and an
 * enabled flag.
 */
using System.Collections.Generic;

namespace Obrabex.Mobile.Mail.Common.Models
{
    public class IOS
    {
        public string Server { get; set; }

        public bool Enabled { get; set; }
    }

    public class Android
    {
        public string Server { get; set; }

        public bool Enabled { get; set; }
    }

    public class Platform
    {
        public IOS iOS { get; set; }

        public Android Android { get; set; }
    }

    public class Feature
    {
        public string FeatureName { get; set; }

        public Platform Platform { get; set; }
    }

    public class FeatureToggles
    {
        /// <summary>
        /// Starts as an empty list, so reading Features gives an empty list until something else is
        /// assigned.
        /// </summary>
        public List<Feature> Features { get; set; } = new List<Feature>();
    }
}
