/*
 * Abstract base for clauses that bound a field between two values of T, kept as text in
 * Str_NotBefore and Str_NotAfter and converted on each read. Each bound has both an attribute
 * property and an element property. The one not used by the current format returns "0", which
 * equals its DefaultValue, so XmlSerializer leaves it out. Both setters write the same field, so
 * either layout reads back.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	public abstract class Range<T> : Clause
	{
		[XmlIgnore]
		public string Str_NotBefore;

		[XmlIgnore]
		public string Str_NotAfter;

		public Range() { }
		public Range(string name, T notBefore, T notAfter) : base(name)
		{
			NotBefore = notBefore;
			NotAfter = notAfter;
		}

		/// <summary>
		/// Text bounds are stored as given, and nothing checks them until Validate runs.
		/// </summary>
		public Range(string name, string notBefore, string notAfter) : base(name)
		{
			Str_NotBefore = notBefore;
			Str_NotAfter = notAfter;
		}

		[XmlIgnore]
		public T NotBefore
		{
			get { return XmlConversionHelper.Convert<T>(Str_NotBefore, false); }
			set { Str_NotBefore = XmlConversionHelper.ToString(value); }
		}

		[XmlIgnore]
		public T NotAfter
		{
			get { return XmlConversionHelper.Convert<T>(Str_NotAfter, false); }
			set { Str_NotAfter = XmlConversionHelper.ToString(value); }
		}

		public override string ToString()
		{
			// Ellipsis caps each bound at 512 characters for display, and a null bound prints as
			// empty text.
			return string.Format("[{0}] = {1}..{2}", Name, Ellipsis(Str_NotBefore), Ellipsis(Str_NotAfter));
		}

		[XmlAttribute("notBefore")]
		[DefaultValue("0")]
		public string xml_NotBeforeAttr
		{
			get { return ExpressionSerializationFormat.IsNew ? Str_NotBefore : "0"; }
			set { Str_NotBefore = value; }
		}

		[XmlElement("NotBefore")]
		[DefaultValue("0")]
		public string xml_NotBeforeElem
		{
			get { return ExpressionSerializationFormat.IsNew ? "0" : Str_NotBefore; }
			set { Str_NotBefore = value; }
		}

		[XmlAttribute("notAfter")]
		[DefaultValue("0")]
		public string xml_NotAfterAttr
		{
			get { return ExpressionSerializationFormat.IsNew ? Str_NotAfter : "0"; }
			set { Str_NotAfter = value; }
		}

		[XmlElement("NotAfter")]
		[DefaultValue("0")]
		public string xml_NotAfterElem
		{
			get { return ExpressionSerializationFormat.IsNew ? "0" : Str_NotAfter; }
			set { Str_NotAfter = value; }
		}

		public override void ExpandTemplate(IExpandVisitor visitor)
		{
			if (!Template)
				return;
			// The base expands Name first, then the upper bound is expanded, then the lower bound.
			base.ExpandTemplate(visitor);
			Str_NotAfter = visitor.ExpandTemplate(Str_NotAfter);
			Str_NotBefore = visitor.ExpandTemplate(Str_NotBefore);
		}

		public override void Validate()
		{
			base.Validate();
			XmlConversionHelper.Convert<T>(Str_NotAfter, true);
			XmlConversionHelper.Convert<T>(Str_NotBefore, true);
		}
	}
}
