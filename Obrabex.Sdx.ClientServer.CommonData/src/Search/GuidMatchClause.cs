/*
 * Binds Match to Guid under the XML root GuidMatch and displays the clause as [name] = {value},
 * where the doubled braces in the format string print literal braces.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("GuidMatch", Namespace = ExpressionNamespace.Value)]
	public class GuidMatchClause : Match<Guid>
	{
		public GuidMatchClause() { }

		public GuidMatchClause(string name, Guid value) : base(name, value)
		{
		}

		public override string ToString()
		{
			return string.Format("[{0}] = {{{1}}}", Name, Str_Value);
		}
	}
}
