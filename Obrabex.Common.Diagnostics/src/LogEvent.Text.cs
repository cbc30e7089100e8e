using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Obrabex.Common.Diagnostics
{
    public partial class LogEvent
    {
        /// <summary>
        /// Writes the event as a line in the layout of ReadableTraceListener, field by field in the
        /// given order (names as ToFields gives them, case-insensitive, "name,width" pads the value):
        /// the time and the message bare, the others as key=value, so LogReader reads the line back.
        /// Fields the event lacks are taken from its other fields. The separator defaults to a tab.
        /// </summary>
        public string ToString(IEnumerable<string> fields, string separator)
        {
            separator = separator ?? "\t";
            StringBuilder sb = new StringBuilder();
            LogFields other = null;

            foreach (string field in fields)
            {
                string[] nw = field.Split(',');
                string name = nw[0].Trim();
                string value;

                switch (name.ToLowerInvariant())
                {
                    case "timeutc":
                        value = TimeFormatter.FormatTime(_timeUtc, _ticks, 7, false);
                        break;
                    case "timelocal":
                        value = TimeFormatter.FormatTime(_timeUtc, _ticks, 7, true);
                        break;
                    case "message":
                        value = _message;
                        break;
                    case "source":
                        value = "Src=" + _source;
                        break;
                    case "eventtype":
                        value = "Type=" + _eventType;
                        break;
                    case "eventid":
                        value = "ID=" + _eventNo.ToString(CultureInfo.InvariantCulture);
                        break;
                    default:
                        other = other ?? ParseOtherFields();
                        value = name + "=" + other[name];
                        break;
                }

                if (nw.Length > 1 && int.TryParse(nw[1], out int width))
                    value = (value ?? string.Empty).PadRight(width);

                if (sb.Length > 0)
                    sb.Append(separator);
                sb.Append(value);
            }

            return sb.ToString();
        }
    }
}
