/*
 * Binds Match to double under the XML root DoubleMatch; the value is kept as text and converted on
 * each read.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("DoubleMatch", Namespace = ExpressionNamespace.Value)]
	public class DoubleMatchClause : Match<double>
	{
		public DoubleMatchClause()
		{
		}

		public DoubleMatchClause(string name, double value) : base(name, value)
		{
		}
	}
}
