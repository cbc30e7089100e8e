/*
 * A string Range serialized as StringRange. Unlike the base, ToString quotes each bound, doubles
 * embedded single quotes and does not truncate, so bounds a and it's display as [name] =
 * 'a'..'it''s'.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("StringRange", Namespace = ExpressionNamespace.Value)]
	public class StringRangeClause : Range<string>
	{
		public StringRangeClause ()
		{
		}

		public StringRangeClause (string name, string notBefore, string notAfter) : base(name, notBefore, notAfter)
		{
		}
		public override string ToString ()
		{
			return string.Format ("[{0}] = '{1}'..'{2}'", Name, (Str_NotBefore ?? string.Empty).Replace ("'", "''"), (Str_NotAfter ?? string.Empty).Replace ("'", "''"));
		}
	}
}
