/*
 * Abstract base for clauses that compare a field with one value of T. The value is stored only as
 * text in Str_Value, which is written as the value attribute, and it is converted through
 * XmlConversionHelper each time Value is read.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
	[Serializable]
	public abstract class Match<T> : Clause
	{
		[XmlAttribute("value")]
		public string Str_Value;

		public Match() { }

		public Match(string name, T value) : base(name)
		{
			Value = value;
		}

		[XmlIgnore]
		public T Value
		{
			get { return XmlConversionHelper.Convert<T>(Str_Value, false); }
			set { Str_Value = XmlConversionHelper.ToString(value); }
		}

		public override string ToString()
		{
			return string.Format("[{0}] = {1}", Name, Ellipsis(Str_Value));
		}

		public override void ExpandTemplate(IExpandVisitor visitor)
		{
			if (!Template)
				return;
			base.ExpandTemplate(visitor);
			Str_Value = visitor.ExpandTemplate(Str_Value);
		}

		public override void Validate()
		{
			base.Validate();
			// The converted value is thrown away; only the call itself matters here.
			XmlConversionHelper.Convert<T>(Str_Value, true);
		}
	}
}
