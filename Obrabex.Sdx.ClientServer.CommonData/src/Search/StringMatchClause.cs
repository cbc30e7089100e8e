/*
 * A string Match serialized as StringMatch. Its display first shortens long values with Ellipsis
 * and then doubles single quotes, so a 600-character value shows 512 characters followed by a
 * count of the rest.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("StringMatch", Namespace = ExpressionNamespace.Value)]
	public class StringMatchClause : Match<string>
	{
		public StringMatchClause()
		{
		}

		public StringMatchClause(string name, string value) : base(name, value)
		{
		}

		public override string ToString()
		{
			var displayVal = Ellipsis(Str_Value ?? string.Empty);
			return string.Format("[{0}] = '{1}'", Name, displayVal.Replace("'", "''"));
		}
	}
}
