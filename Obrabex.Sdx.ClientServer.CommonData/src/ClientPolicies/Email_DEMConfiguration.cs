/*
 * Email configuration type for client policy XML, adding nothing to its base class.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	[XmlType(Namespace = ClientPolicies.DefaultNamespace)]
	public class Email_DEMConfiguration : DEMConfiguration
	{
		public Email_DEMConfiguration() { }
	}
}
