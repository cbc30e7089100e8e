/*
 * A string Match serialized as StringRegexp that keeps a pattern in its value. It displays as
 * [name] ~ 'pattern', doubling single quotes and showing a null pattern as ''.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("StringRegexp", Namespace = ExpressionNamespace.Value)]
	public class StringRegexpMatchClause : Match<string>
	{
		public StringRegexpMatchClause()
		{
		}

		public StringRegexpMatchClause(string name, string pattern) : base(name, pattern)
		{
		}

		public override string ToString()
		{
			return string.Format("[{0}] ~ '{1}'", Name, (Str_Value ?? string.Empty).Replace("'", "''"));
		}
	}
}
