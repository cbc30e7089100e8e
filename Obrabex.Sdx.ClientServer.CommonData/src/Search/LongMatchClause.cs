/*
 * Binds Match to Int64 under the XML root LongMatch; the value is held as text and converted on
 * each read.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("LongMatch", Namespace = ExpressionNamespace.Value)]
	public class LongMatchClause : Match<Int64> 
	{
		public LongMatchClause()
		{
		}

		public LongMatchClause(string name, Int64 value) : base(name, value)
		{
		}
	}
}
