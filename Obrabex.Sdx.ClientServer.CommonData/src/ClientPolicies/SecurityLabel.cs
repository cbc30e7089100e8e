/*
 * XML-serializable description of a security label: its identity, icons, where it appears, and its
 * sensitivity and classification scores.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [XmlRoot(Namespace = "http://policies.example/namespace/clientpolicies/1")]
    public class SecurityLabel
    {
        public string      Id { get; set; }
        public string      Name { get; set; }
        public byte[]      Icon { get; set; } // PNG - 16x16
        public byte[]	   Icon32 { get; set; }
        public string      Description { get; set; }
        public bool        ShowInPackager { get; set; }
        public bool        ShowInEmailClient { get; set; }
        public bool        ShowInWebAccess { get; set; }
        public bool        ShowInOffice { get; set; }
        public bool        ShowInMobile { get; set; }
        public int         Sensitivity { get; set; }
        public int         ClassificationScore { get; set; }

        /// <summary>
        /// True when the label is shown in the email client, packager, web access or mobile.
        /// ShowInOffice and ShowInProperties do not count, and this value is not written to XML.
        /// </summary>
        [XmlIgnore]
        public bool IsVisible 
        {
            get { return this.ShowInEmailClient || this.ShowInPackager || this.ShowInWebAccess || this.ShowInMobile; }
        }

        public bool ShowInProperties { get; set; }
        public bool ForcePlainText { get; set; }
        public double ReclassifySimilarity { get; set; }

		/// <summary>
		/// XmlSerializer calls this by naming convention; values within 0.0001 of zero are left out
		/// of the output.
		/// </summary>
		public bool ShouldSerializeReclassifySimilarity()
		{
            return Math.Abs(this.ReclassifySimilarity) > 0.0001;
        }
    }
}
