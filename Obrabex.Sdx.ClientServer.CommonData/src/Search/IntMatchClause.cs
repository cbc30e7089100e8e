/*
 * Binds Match to int under the XML root IntMatch; the value is held as text and converted on each
 * read.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("IntMatch", Namespace = ExpressionNamespace.Value)]
	public class IntMatchClause : Match<int> 
	{
		public IntMatchClause()
		{
		}

		public IntMatchClause(string name, int value) : base(name, value)
		{
		}
	}
}
