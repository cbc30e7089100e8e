/*
 * Binds Range to DateTime under the XML root DateRange. Bounds can be given as DateTime values,
 * which the base converts to text, or as text that is stored unchanged.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("DateRange", Namespace = ExpressionNamespace.Value)]
	public class DateRangeClause : Range<DateTime>
	{
		public DateRangeClause()
		{
		}

		public DateRangeClause(string name, DateTime notBefore, DateTime notAfter) : base(name, notBefore, notAfter)
		{
		}

		public DateRangeClause(string name, string notBefore, string notAfter) : base(name, notBefore, notAfter)
		{
		}
	}
}
