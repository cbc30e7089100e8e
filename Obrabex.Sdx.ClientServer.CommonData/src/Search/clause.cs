/*
 * Abstract base for clauses on a named field. Name is written as a name attribute or a Name
 * element, depending on ExpressionSerializationFormat.IsNew, and either form reads back because
 * both setters fill the same field.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	public abstract class Clause : Subexpression
	{
		[XmlIgnore]
		public string Name;
		public Clause() { }
		public Clause(string name)
		{
			Name = name;
		}

		[XmlAttribute("name")]
		[DefaultValue(null)]
		public string xml_NameAttr
		{
			get { return ExpressionSerializationFormat.IsNew ? Name : null; }
			set { Name = value; }
		}

		[XmlElement("Name")]
		[DefaultValue(null)]
		public string xml_NameElem
		{
			get { return ExpressionSerializationFormat.IsNew ? null : Name; }
			set { Name = value; }
		}

		public override void ExpandTemplate(IExpandVisitor visitor)
		{
			if (!Template)
				return;
			Name = visitor.ExpandTemplate(Name);
		}

		public override void Validate()
		{
			// Only a null name fails; an empty name passes.
			if (Name == null)
				throw new InvalidOperationException("Name is not set");
		}
	}
}
