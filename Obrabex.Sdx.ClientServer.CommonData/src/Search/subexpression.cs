/*
 * Root of the search expression tree. It holds the Template flag that gates expansion, declares
 * expansion and validation, and offers a one-level MemberwiseClone copy plus a helper that
 * truncates text for display.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	public abstract class Subexpression : IExpandableTemplate
	{
		[DefaultValue(true)]
		[XmlAttribute("template")]
		public bool Template = true;
		public abstract void ExpandTemplate(IExpandVisitor visitor);
		public abstract void Validate();

		public virtual object DeepCopy()
		{
			return MemberwiseClone();
		}

		internal static string Ellipsis(string value, int len = 512)
		{
			if (string.IsNullOrEmpty(value) || value.Length <= len)
				return value;
			return value.Substring(0, len) + string.Format("...({0} chars)", value.Length - len);
		}
	}
}
