/*
 * Email body configuration type for client policy XML, adding nothing to its base.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	[XmlType(Namespace = ClientPolicies.DefaultNamespace)]
	public class EmailBody_DEMConfiguration : DEMConfiguration
	{
		public EmailBody_DEMConfiguration() { }
	}
}
