/*
 * Wraps a TimeSpan so that XmlSerializer writes it as an ISO 8601 duration text node, such as
 * PT1M30S for 90 seconds, and reads back either that form or older numeric or clock text.
 */
using System;
using System.Xml;
using System.Xml.Serialization;


namespace Obrabex.Sdx.ClientServer.CommonData
{
	public class XmlTimeSpan
	{
		TimeSpan _internal;

		public XmlTimeSpan() { }

		public XmlTimeSpan(TimeSpan input)
		{
			_internal = input;
		}

		public static implicit operator TimeSpan(XmlTimeSpan input)
		{
			// A null wrapper converts to zero.
			if (input == null)
				return TimeSpan.Zero;
			return input._internal;
		}

		public TimeSpan ToTimeSpan()
		{
			return _internal;
		}

		public static implicit operator XmlTimeSpan(TimeSpan input)
		{
			return new XmlTimeSpan(input);
		}

		[XmlText]
		public string Value
		{
			get
			{
				return XmlConvert.ToString(_internal);
			}
			set
			{
				//Previously we serialized TimeSpan as **milliseconds**, so parse that here:
				_internal = Parse(value);
			}
		}

		public static TimeSpan Parse(string value)
		{
			if (string.IsNullOrEmpty(value))
				return TimeSpan.Zero;

			if (value[0] == 'P' || (value[0] == '-' && value.Length > 2 && value[1] == 'P'))
				return XmlConvert.ToTimeSpan(value);

			double ms;
			// Plain numbers are read as milliseconds, so 1500 becomes 1.5 seconds; anything else
			// goes to TimeSpan.Parse, such as 00:01:30.
			if (double.TryParse(value, out ms))
				return TimeSpan.FromMilliseconds(ms);

			return TimeSpan.Parse(value);
		}
	}
}
