/*
 * Describes a named set of restriction strings in XML policy data. Each entry is written as a
 * Restriction element, and ToString prints nothing after the colon when the array is null.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [XmlRoot(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class AdditionalRestrictions
    {
        public string Id;
        public string Name;
        public string Description;
        [XmlElement(ElementName = "Restriction")]
        public string[] Restrictions;

        public override string ToString()
        {
            return string.Format("{0} '{1}' : {2}", Id, Name, Restrictions == null ? "" : string.Join(";", Restrictions));
        }
    }
}
