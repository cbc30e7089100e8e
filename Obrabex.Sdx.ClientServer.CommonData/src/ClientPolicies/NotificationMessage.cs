using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    /// <summary>
    /// Represents a notification message from the administrator to be displayed to the user
    /// in various contexts
    /// </summary>
    [Serializable]
	[XmlRoot(Namespace = ClientPolicies.DefaultNamespace)]
    public class NotificationMessage
    {
		#region Public properties
		/// <summary>
		/// Fixed identifier
		/// </summary>
		[XmlAttribute("id")]
        public string Id { get; set; }

        /// <summary>
        /// Type/category of notification
        /// AVTestFailure
        /// ServerAnnouncement
        /// Login
        /// Export
        /// Clipboard
        /// </summary>
        [XmlAttribute("type")]
        public string Type { get; set; }

        /// <summary>
        /// Does the end user get to opt out of this notification
        /// </summary>
        [XmlAttribute("userCanHide")]
        public bool UserCanHide { get; set; }

        /// <summary>
        /// How long till we suppress this
        /// </summary>
        [XmlIgnore]
        public TimeSpan? Timeout { get; set; }

        [XmlAttribute("timeout")]
        public string xml_Timeout {
            get {
                return (this.Timeout != null ? Timeout.ToString() : null);
            }
            set
            {
                this.Timeout = (!string.IsNullOrEmpty(value) ? (TimeSpan?) TimeSpan.Parse(value) : null);
            }
        }

        /// <summary>
        /// Message to display
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Label to describe URL if present (optional)
        /// </summary>
        public string UrlDescription { get; set; }

        /// <summary>
        /// URL to launch in browser(optional). The client should sanity check the URL prior to launching
        /// </summary>
        public string Url { get; set; }
		#endregion

		public NotificationMessage()
        {
        }

		public override string ToString()
		{
			var sb = new StringBuilder("Message(" + Environment.NewLine);
			if (Id != null)
				sb.AppendLine(" Id=" + Id);
			if (Type != null)
				sb.AppendLine(" Type=" + Type);
			if (Description != null)
				sb.AppendLine(" Description=" + Description);
			sb.AppendLine(string.Format(" Url={0} ({1})", Url ?? "<no URL>", UrlDescription ?? "n/a"));
			sb.AppendLine(")");
			return sb.ToString();
		} //ToString

    } //NotificationMessage

    [Serializable]
    [PolicyType("NotificationMessagePolicy")]
    [XmlRoot(ElementName = "NotificationMessagePolicy", Namespace = ClientPolicies.DefaultNamespace)]
    public class NotificationMessagesPolicy : Policy
    {
#pragma warning disable 0628
        /// <summary>
        /// Serialization, allow clients to check exact type
        /// </summary>
        [XmlElement("Message", typeof(NotificationMessage))]
        public List<NotificationMessage> Messages = new List<NotificationMessage>();
#pragma warning restore 0628
    }
} //ClientPolicies
