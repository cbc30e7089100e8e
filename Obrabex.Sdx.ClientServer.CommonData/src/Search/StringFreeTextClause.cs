/*
 * A string Match serialized as StringFreeText and displayed as [name] contains 'text'. Single
 * quotes are doubled, and a null value shows as empty quotes.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("StringFreeText", Namespace = ExpressionNamespace.Value)]
	public class StringFreeTextClause : Match<string>
	{
		public StringFreeTextClause()
		{
		}

		public StringFreeTextClause(string name, string value) : base(name, value)
		{
		}

		public override string ToString()
		{
			return string.Format("[{0}] contains '{1}'", Name, (Value ?? string.Empty).Replace("'", "''"));
		}
	}
}
