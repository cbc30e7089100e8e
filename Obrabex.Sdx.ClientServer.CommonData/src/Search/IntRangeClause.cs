/*
 * Binds Range to int under the XML root IntRange; only typed bounds can be passed, and the base
 * turns them into text.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("IntRange", Namespace = ExpressionNamespace.Value)]
	public class IntRangeClause : Range<int>
	{
		public IntRangeClause ()
		{
		}

		public IntRangeClause (string name, int notBefore, int notAfter) : base(name, notBefore, notAfter)
		{
		}
	}
}
