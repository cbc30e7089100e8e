/*
 * Holds two key cache time spans, serialized as XML elements through string properties that format
 * with TimeSpan.ToString and parse with XmlTimeSpan.Parse.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	[PolicyType("KeyCachePolicy")]
	[XmlRoot(ElementName ="KeyCachePolicy", Namespace = ClientPolicies.DefaultNamespace)]
	public class KeyCachePolicy : Policy
	{
		[XmlIgnore]
		public TimeSpan CachePeriodForRegistered { get; set; }

		[XmlIgnore]
		public TimeSpan MaximumClockSkew { get; set; }


		/// <summary>
		/// The getter writes TimeSpan's constant format, so five minutes becomes "00:05:00".
		/// </summary>
		[XmlElement("CachePeriodForRegistered")]
		public string xml_CachePeriodForRegistered
		{
			get
			{
				return CachePeriodForRegistered.ToString();
			} //get
			set
			{
				CachePeriodForRegistered = XmlTimeSpan.Parse(value);
			} //set
		} //xml_CachePeriodForRegistered

		[XmlElement("MaximumClockSkew")]
		public string xml_MaximumClockSkew
		{
			get
			{
				return MaximumClockSkew.ToString();
			} //get
			set
			{
				MaximumClockSkew = XmlTimeSpan.Parse(value);
			} //set
		} //xml_MaximumClockSkew
	} //KeyCachePolicy
} //ClientPolicies
