/*
 * Two plain data holders for ticket proxy entries. Every property is marked XmlIgnore, so XML
 * serialization writes none of them, and ToString shows the principal name or the filter.
 */
using System;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    [Serializable]
    public class WebTicketProxyOfInfo
    {
        [System.Xml.Serialization.XmlIgnore]
        public string DisplayName { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public string Email { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public string UserPrincipalName { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public bool IsGroupMailbox { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public Guid? OrganizationId { get; set; }

        /// <summary>
        /// Yields null if UserPrincipalName was never set; the same holds for Filter in
        /// WebTicketProxyInfo.
        /// </summary>
        public override string ToString()
        {
            return UserPrincipalName;
        }
    }

    [Serializable]
    public class WebTicketProxyInfo
    {
        [System.Xml.Serialization.XmlIgnore]
        public string DisplayName { get; set; }
        [System.Xml.Serialization.XmlIgnore]
        public string Filter { get; set; }

        public override string ToString()
        {
            return Filter;
        }
    }
}
