/*
 * Holds mobile client options; ApplicationMode is written to XML only when it has a value,
 * following XmlSerializer's ShouldSerialize convention.
 */
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [XmlRoot(Namespace = "http://sdx.obrabex.com/namespace/clientpolicies/1")]
    public class MobileOptions
    {
        public bool ShouldSerializeApplicationMode()
        {
            return ApplicationMode.HasValue;
        }

        public MobileApplicationMode? ApplicationMode;
    }
}
