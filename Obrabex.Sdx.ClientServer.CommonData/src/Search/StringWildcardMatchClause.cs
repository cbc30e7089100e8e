/*
 * A string Match serialized as StringWildcard and displayed as [name] @ 'value'. Its static
 * helpers test text for the wildcard characters ? and *, and they hand conversion to a regular
 * expression over to TemplateHelper.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("StringWildcard", Namespace = ExpressionNamespace.Value)]
	public class StringWildcardMatchClause : Match<string>
	{
		public StringWildcardMatchClause()
		{
		}

		public StringWildcardMatchClause(string name, string value) : base(name, value)
		{
		}

		public static bool IsWildcardChar(char c)
		{
			return c == '?' || c == '*';
		}

		public static bool IsWildcard(string s)
		{
			// Null or empty text never counts as a wildcard; a*b does.
			return !string.IsNullOrEmpty(s) && s.IndexOfAny(new char[]{'?', '*'}) >= 0;
		}

		public static string WildcardToRegex(string wildcard)
		{
			return TemplateHelper.WildcardToRegex(wildcard);
		}

		public override string ToString()
		{
			return String.Format("[{0}] @ '{1}'", Name, (Str_Value ?? String.Empty).Replace("'", "''"));
		}
	}
}
