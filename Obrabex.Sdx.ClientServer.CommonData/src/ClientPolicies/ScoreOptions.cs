/*
 * Holds the scoring settings that DEMPolicy turns into timeouts, text extraction options and file
 * list options. Time spans are kept in fields ignored by XmlSerializer and exposed as string
 * attributes that are parsed with XmlTimeSpan.Parse. Each optional attribute has a ShouldSerialize
 * method, so default values (false, zero, null) are left out of the XML. Equals compares all
 * twelve settings, and Clone copies them.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	[XmlType(Namespace = ClientPolicies.DefaultNamespace)]
	public class ScoreOptions
	{
		/// <summary>
		/// Read by DEMPolicy.CreateScoreFileList to set the ExpandArchives file list option.
		/// </summary>
		[XmlAttribute("expandArchives")]
		public bool ExpandArchives = false;

		/// <summary>
		/// Used unless a gateway client has GatewayTimeout set; DEMPolicy multiplies it by four
		/// when no total timeout is set.
		/// </summary>
		[XmlIgnore]
		public TimeSpan Timeout = TimeSpan.FromSeconds(30);

		/// <summary>
		/// The getter writes TimeSpan.ToString text, so the default 30 seconds appears as
		/// "00:00:30".
		/// </summary>
		[XmlAttribute("timeout", DataType = "duration")]
		public string xml_Timeout
		{
			get
			{
				return Timeout.ToString();
			} //get
			set
			{
				Timeout = XmlTimeSpan.Parse(value);
			} //set
		} //xml_Timeout

		/// <summary>
		/// Null makes DEMPolicy.GetScoreTotalTimeout fall back to four times the timeout.
		/// </summary>
		[XmlIgnore]
		public TimeSpan? TotalTimeout;

        /// <summary>
        /// A missing or empty attribute sets the field to null rather than failing to parse.
        /// </summary>
        [XmlAttribute("totalTimeout", DataType = "duration")]
        public string xml_TotalTimeout
        {
            get 
            {
                return TotalTimeout?.ToString();
            } //get
            set
            {
                TotalTimeout = !string.IsNullOrEmpty(value) ? (TimeSpan?)XmlTimeSpan.Parse(value) : null;
            } //set
        } //xml_TotalTimeout

		/// <summary>
		/// Get whether the TotalTimeout XML attribute should be serialised
		/// </summary>
		/// <returns></returns>
		public bool ShouldSerializexml_TotalTimeout()
		{
            // Omitting the attribute when null lets it read back as null, keeping the fallback.
            return TotalTimeout != null;
		} //ShouldSerializexml_TotalTimeout

        /// <summary>
        /// Consulted only when DEMPolicy.ClientType equals the Gateway name; null falls back to
        /// Timeout.
        /// </summary>
        [XmlIgnore]
        public TimeSpan? GatewayTimeout;

        [XmlAttribute("timeoutGateway", DataType = "duration")]
        public string xml_TimeoutGateway
        {
            get
            {
                return GatewayTimeout?.ToString();
            } //get
            set
            {
                GatewayTimeout = !string.IsNullOrEmpty(value) ? (TimeSpan?)XmlTimeSpan.Parse(value) : null;
            } //set
        } //xml_TimeoutGateway

        /// <summary>
        /// Get whether the TimeoutGateway XML attribute should be serialised
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializexml_TimeoutGateway()
        {
            return GatewayTimeout != null;
        } //ShouldSerializexml_TimeoutGateway

        [XmlIgnore]
        public TimeSpan? GatewayTotalTimeout;

        [XmlAttribute("totalTimeoutGateway", DataType = "duration")]
        public string xml_TotalTimeoutGateway
        {
            get
            {
                return GatewayTotalTimeout?.ToString();
            } //get
            set
            {
                GatewayTotalTimeout = !string.IsNullOrEmpty(value) ? (TimeSpan?)XmlTimeSpan.Parse(value) : null;
            } //set
        } //xml_TotalTimeoutGateway

        /// <summary>
        /// Get whether the TotalTimeoutGateway XML attribute should be serialised
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializexml_TotalTimeoutGateway()
        {
            return GatewayTotalTimeout != null;
        } //ShouldSerializexml_TotalTimeoutGateway

        /// <summary>
        /// Passed to ExtractTextOptions.MaxLength when a score calculator is built; it is written
        /// only when non-zero.
        /// </summary>
        [XmlAttribute("maxLength")]
        public long MaxLength = 0;

        /// <summary>
        /// Get whether the ExpandArchives XML attribute should be serialised
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeExpandArchives()
        {
            // Booleans here are written only when true, since false is their default.
            return ExpandArchives;
        } //ShouldSerializeExpandArchives

        /// <summary>
        /// Passed to ScoreCalculator by DEMPolicy.CreateScoreCalculator.
        /// </summary>
        [XmlAttribute("plaintextFallback")]
        public bool PlaintextFallback = false;

        public bool ShouldSerializePlaintextFallback()
        {
            return PlaintextFallback;
        } //ShouldSerializePlaintextFallback

		/// <summary>
		/// Get whether the MaxLength XML attribute should be serialised
		/// </summary>
		/// <returns></returns>
		public bool ShouldSerializeMaxLength()
		{
			return MaxLength != 0;
		} //ShouldSerializeMaxLength

        /// <summary>
        /// When true, a score calculator is built even with no score rules.
        /// </summary>
        [XmlAttribute("uploadScores")]
        public bool UploadScores = false;

        public bool ShouldSerializeUploadScores()
        {
            return UploadScores;
        } //ShouldSerializeUploadScores


        /// <summary>
        /// 0 sets no extraction flag, any non-zero value suppresses classification internals, and 2
        /// also adds stamp metadata.
        /// </summary>
        [XmlAttribute("classification")]
        public int Classification = 0;

        public bool ShouldSerializeClassification()
        {
            return Classification != 0;
        } //ShouldSerializeClassification



        [XmlAttribute("imageMetadata")]
        public bool ImageMetadata = false;

        public bool ShouldSerializeImageMetadata()
        {
            return ImageMetadata;
        } //ShouldSerializeImageMetadata

        /// <summary>
        /// Passed to ExtractTextOptions.ImageMinPixels; written only when non-zero.
        /// </summary>
        [XmlAttribute("imageMinPixels")]
        public int ImageMinPixels = 0;

        public bool ShouldSerializeImageMinPixels()
        {
            return ImageMinPixels != 0;
        } //ShouldSerializeImageMinPixels


        /// <summary>
        /// Passed to ExtractTextOptions.Hints; a null value leaves the attribute out.
        /// </summary>
        [XmlAttribute("hints")]
        public string Hints;

        public bool ShouldSerializeHints()
        {
            return this.Hints != null;
        } //ShouldSerializeHints

        /// <summary>
        /// Nullable time spans compare equal when both are null and unequal when only one is; Hints
        /// uses ordinal string equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as ScoreOptions;
            if (other == null)
                return false;
            return (ExpandArchives == other.ExpandArchives
                && UploadScores == other.UploadScores
                && MaxLength == other.MaxLength
                && PlaintextFallback == other.PlaintextFallback
                && Timeout == other.Timeout
                && TotalTimeout == other.TotalTimeout
                && GatewayTimeout == other.GatewayTimeout
                && GatewayTotalTimeout == other.GatewayTotalTimeout
                && ImageMinPixels == other.ImageMinPixels
                && ImageMetadata == other.ImageMetadata
                && Classification == other.Classification
                && Hints == other.Hints);
        }

        /// <summary>
        /// Every field is a value type, a nullable value type or a string, so the memberwise copy
        /// shares no mutable state with the original.
        /// </summary>
        public ScoreOptions Clone()
        {
            return (ScoreOptions)MemberwiseClone();
        }

        /// <summary>
        /// Sums four of the fields that Equals compares, so equal objects always get equal hash
        /// codes.
        /// </summary>
        public override int GetHashCode()
        {
            return (Timeout.GetHashCode() + ExpandArchives.GetHashCode() + MaxLength.GetHashCode() + Classification.GetHashCode());
        }

	} //ScoreOptions
} //ClientPolicies
