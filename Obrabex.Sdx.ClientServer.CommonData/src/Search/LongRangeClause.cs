/*
 * Binds Range to Int64 under the XML root LongRange; only typed bounds can be passed, and the base
 * turns them into text.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("LongRange", Namespace = ExpressionNamespace.Value)]
	public class LongRangeClause : Range<Int64>
	{
		public LongRangeClause ()
		{
		}

		public LongRangeClause (string name, Int64 notBefore, Int64 notAfter) : base(name, notBefore, notAfter)
		{
		}
	}
}
