/*
 * Holds a free query string next to the clause name. The query is written to XML as an attribute
 * or as an element, depending on ExpressionSerializationFormat.IsNew, and it is expanded as a
 * template along with the name.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	[XmlRoot("ContentSearch", Namespace = ExpressionNamespace.Value)]
	public class ContentSearchClause : Clause
	{
		[XmlIgnore]
		public string Query;

		public ContentSearchClause() { }

		public ContentSearchClause(string name, string query) : base(name)
		{
			Query = query;
		}

		public override string ToString()
		{
			// Single quotes are doubled for display, so it's shows as 'it''s', and a null Query
			// shows as ''.
			return string.Format("[{0}] contentSearch '{1}'", Name, (Query ?? string.Empty).Replace("'", "''"));
		}

		[XmlAttribute("query")]
		[DefaultValue(null)]
		public string xml_QueryAttr
		{
			get { return ExpressionSerializationFormat.IsNew ? Query : null; }
			set { Query = value; }
		}

		[XmlElement("Query")]
		[DefaultValue(null)]
		public string xml_QueryElem
		{
			get { return ExpressionSerializationFormat.IsNew ? null : Query; }
			set { Query = value; }
		}

		public override void ExpandTemplate(IExpandVisitor visitor)
		{
			if (!Template)
				return;
			base.ExpandTemplate(visitor);
			Query = visitor.ExpandTemplate(Query);
		}
	}
}
