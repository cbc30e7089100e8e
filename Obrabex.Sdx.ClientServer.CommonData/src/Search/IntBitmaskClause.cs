/*
 * Binds Bitmask to int under the XML root IntBitmask, passing the mask and value straight to the
 * base constructors either as ints or as text.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("IntBitmask", Namespace = ExpressionNamespace.Value)]
	public class IntBitmaskClause : Bitmask<int>
	{
		public IntBitmaskClause()
		{
		}

		public IntBitmaskClause(string name, int mask, int value) : base(name, mask, value)
		{
		}

		public IntBitmaskClause(string name, string mask, string value) : base(name, mask, value)
		{
		}
	}
}
