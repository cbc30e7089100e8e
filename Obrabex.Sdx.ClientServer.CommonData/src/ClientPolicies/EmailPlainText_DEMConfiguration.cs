/*
 * Plain-text email configuration type for client policy XML, adding nothing to its base.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	[XmlType(Namespace = ClientPolicies.DefaultNamespace)]
	public class EmailPlainText_DEMConfiguration : DEMConfiguration
	{
		public EmailPlainText_DEMConfiguration() { }
	}
}
