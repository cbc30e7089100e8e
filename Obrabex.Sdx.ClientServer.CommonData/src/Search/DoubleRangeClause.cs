/*
 * Binds Range to double under the XML root DoubleRange. Bounds can be given as doubles, which the
 * base converts to text, or as text that is stored unchanged.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("DoubleRange", Namespace = ExpressionNamespace.Value)]
	public class DoubleRangeClause : Range<double>
	{
		public DoubleRangeClause()
		{
		}

		public DoubleRangeClause(string name, double notBefore, double notAfter) : base(name, notBefore, notAfter)
		{
		}

		public DoubleRangeClause(string name, string notBefore, string notAfter) : base(name, notBefore, notAfter)
		{
		}
	}
}
