/*
 * A clause that names a field and carries no value; it is displayed as [name]==null and serialized
 * under the root IsNull.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("IsNull", Namespace = ExpressionNamespace.Value)]
	public class IsNullClause : Clause
	{
		public IsNullClause() { }

		public IsNullClause(string name) : base(name)
		{
		}

		public override string ToString()
		{
			return string.Format("[{0}]==null", Name);
		}
	}

}
