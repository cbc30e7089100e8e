/*
 * Binds Bitmask to Int64 under the XML root LongBitmask, passing the mask and value straight to
 * the base constructors either as Int64 values or as text.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("LongBitmask", Namespace = ExpressionNamespace.Value)]
	public class LongBitmaskClause : Bitmask<Int64>
	{
		public LongBitmaskClause()
		{
		}

		public LongBitmaskClause(string name, Int64 mask, Int64 value) : base(name, mask, value)
		{
		}

		public LongBitmaskClause(string name, string mask, string value) : base(name, mask, value)
		{
		}
	}
}
