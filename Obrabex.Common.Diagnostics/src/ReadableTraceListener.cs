using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Trace listener used for TraceEvent diagnostics output
    /// </summary>
    public class ReadableTraceListener : TextWriterTraceListener
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, EntryPoint = "OutputDebugString")]
        private static extern void OutputDebugString(string message);

        private static string getMachineName()
        {
            try
            {
                return Environment.MachineName;
            }
            catch
            {
                return "-";
            }
        }

        private readonly object _locker = new object();
        private string _currentString = string.Empty;
        private readonly string _machineName = getMachineName();
        private string _appName;
        private Regex _redactPattern;
        private Regex _redactPatternNot;
        private bool _redactPatternSet;
        private List<KeyValuePair<string, string>> _fields;
        private TraceEventRange[] _ranges;


        /// <summary>
        /// Constructs new instance to be able to init settings from external source
        /// </summary>
        public ReadableTraceListener()
        {
        }

        /// <summary>
        /// Constructs new instance and initializes <see cref="TextWriterTraceListener.Writer"/> with stream writer for file
        /// </summary>
        /// <remarks><paramref name="fileName"/> might contain relative path which should resolved beforehand e.g. with help of <see cref="BindingsCollectorCommon.ResolvePath(string,string)"/></remarks>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public ReadableTraceListener(string fileName)
            : base(new SharedWriter(fileName, SharedWriterOptions.InitImmediately | SharedWriterOptions.RegisterFlushAll))
        {
        }

        /// <summary>
        /// Constructs new instance that writes to the given stream.
        /// </summary>
        /// <param name="stream">stream to trace to</param>
        /// <param name="name">desired name</param>
        public ReadableTraceListener(Stream stream, string name)
            : base(stream, name)
        {
        }

        /// <summary>
        /// Constructs new instance that writes to the given writer
        /// </summary>
        /// <param name="writer">writer to use</param>
        /// <param name="name">desired name</param>
        public ReadableTraceListener(TextWriter writer, string name)
            : base(writer, name)
        {
        }

        /// <summary>
        /// Constructs new instance and initializes <see cref="TextWriterTraceListener.Writer"/> with stream writer for file
        /// </summary>
        /// <remarks><paramref name="fileName"/> might contain relative path which should resolved beforehand e.g. with help of <see cref="BindingsCollectorCommon.ResolvePath(string,string)"/></remarks>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope")]
        public ReadableTraceListener(string fileName, string name)
            : base(new SharedWriter(fileName, SharedWriterOptions.InitImmediately | SharedWriterOptions.RegisterFlushAll), name)
        {
        }

        /// <summary>
        /// Gets indent string according to the TraceInternal.IndentSize
        /// </summary>
        protected string IndentString
        {
            get { return string.Intern(new string(' ', IndentSize)); }
        }

        /// <summary>
        /// Gets a value indicating whether the trace listener is thread safe. (override)
        /// </summary>
        /// <returns>true if the trace listener is thread safe; otherwise, false. The default is false.
        /// </returns>
        public override bool IsThreadSafe
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets host name hint
        /// </summary>
        /// <remarks>
        /// Tries to get the machine name eg. "MYCOMPUTER", or "-" if it fails
        /// </remarks>
        protected string HostName
        {
            get { return _machineName; }
        }

        /// <summary>
        /// Gets application name hint
        /// </summary>
        /// <remarks>
        /// Gets application name based on the task name, eg "MyApp", "MyApp.vshost", "MyApp.vshost32", "Console"
        /// </remarks>
        protected string AppName
        {
            [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.AppDomain.set_TargetFrameworkName(System.String)")]
            get
            {
                if (_appName == null)
                {
                    lock (_locker)
                    {
                        if (_appName == null)
                        {
                            _appName = Path.GetFileName(Environment.GetCommandLineArgs()[0]);
                        }
                    }
                }
                return _appName;
            }
        }

        /// <summary>
        /// Gets the custom attributes supported by the trace listener. (override)
        /// </summary>
        /// <returns>A string array naming the custom attributes supported by the trace listener; otherwise, null if the trace listener does not override this property.</returns>
        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        protected override string[] GetSupportedAttributes()
        {
            return new[] { "extraOptions", "events", "redactPattern", "redactPatternNot", "fields" };
        }

        /// <summary>
        /// Whether the trace is enabled
        /// </summary>
        /// <returns>True if the trace is enabled, false otherwise</returns>
        /// <remarks>
        /// Checks whether event 0 is within the configured "events" ranges
        /// </remarks>
        public bool IsTraceEnabled
        {
            get { return IsEventLogged(0); }
        }

        /// <summary>
        /// Whether the event is enabled
        /// </summary>
        /// <param name="eventNo">event number</param>
        /// <returns>True if the given event will be handled, false otherwise, <paramref name="eventNo"/> will be forwarded to Trace and may be filtered by it</returns>
        public bool IsEventLogged(int eventNo)
        {
            if (_ranges == null)
            {
                var ranges = null as TraceEventRange[];
                var eventsSetting = GetAttribute("events");
                if (eventsSetting != null)
                {
                    ranges = TraceEventRange.Parse(eventsSetting);
                }
                _ranges = ranges ?? TraceEventRange.Parse(null);
            }
            return TraceEventRange.IsInRange(_ranges, eventNo);
        }

        /// <summary>
        /// Flushes the trace output buffer. (override)
        /// </summary>
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
        public override void Flush()
        {
            // This prevents recursive calls, SharedWriter.Flush calls SharedWriter.ExplicitFlush otherwise
            var sharedWriter = Writer as SharedWriter;
            if (sharedWriter != null && new StackTrace(1).GetFrame(0).GetMethod().Name != "TraceEvent")
            {
                sharedWriter.ExplicitFlush();
            }
            else
            {
                base.Flush();
            }
        }

        /// <summary>
        /// Retrieves a configuration attribute value
        /// </summary>
        /// <param name="attributeName">attribute name</param>
        /// <remarks>Returns null if attribute is not found, attribute name is case insensitive</remarks>
        protected string GetAttribute(string attributeName)
        {
            foreach (DictionaryEntry setting in Attributes)
            {
                if (string.Equals(setting.Key.ToString(), attributeName, StringComparison.OrdinalIgnoreCase))
                {
                    return (setting.Value == null) ? null : setting.Value.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Gets or sets options for output
        /// </summary>
        /// <value>Output options</value>
        public ReadableTraceOutputOptions ExtraOptions
        {
            get
            {
                if (_extraOptions == null)
                {
                    string attr = GetAttribute("extraOptions");
                    if (string.IsNullOrEmpty(attr))
                    {
                        _extraOptions = ReadableTraceOutputOptions.Default;
                    }
                    else
                    {
                        _extraOptions = (ReadableTraceOutputOptions)Enum.Parse(typeof(ReadableTraceOutputOptions), attr, true);
                    }

                    _extraOptions = _extraOptions.Value;
                }

                return _extraOptions.Value;
            }

            set
            {
                _extraOptions = value;
            }
        }

        private ReadableTraceOutputOptions? _extraOptions;

        /// <summary>
        /// Gets or sets fixed fields for output
        /// </summary>
        /// <value>Fixed fields for output</value>
        public List<KeyValuePair<string, string>> Fields
        {
            get
            {
                // the single field allocation only happens once, no need for fine-grained synchronization
                lock (_locker)
                {
                    if (_fields == null)
                    {
                        var fields = new List<KeyValuePair<string, string>>();
                        var fieldsAttr = GetAttribute("fields");
                        if (!string.IsNullOrEmpty(fieldsAttr))
                        {
                            var parts = fieldsAttr.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var part in parts)
                            {
                                var keyValue = part.Split(new[] { '=' }, 2);
                                var key = keyValue[0];
                                var value = keyValue.Length == 2 ? Environment.ExpandEnvironmentVariables(keyValue[1]) : string.Empty;
                                int widthPos = key.IndexOf(':');
                                if (widthPos >= 0)
                                {
                                    int width = int.Parse(key.Substring(widthPos + 1));
                                    key = key.Substring(0, widthPos);
                                    value = value.PadRight(width);
                                }

                                fields.Add(new KeyValuePair<string, string>(key, value));
                            }
                        }
                        _fields = fields;
                    }
                }
                return _fields;
            }

            set { _fields = value; }
        }

        /// <summary>
        /// Writes trace and event information to the listener specific output. (override)
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that represents physical and logical context for this event</param>
        /// <param name="source">a name of the trace source that delivered the trace data</param>
        /// <param name="eventType">the type of event that has caused the trace</param>
        /// <param name="id">the id of the event</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            if (!IsEventLogged(id))
            {
                return;
            }

            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, null, null, null, null))
            {
                TraceEvent(eventCache, source, eventType, id, string.Empty);
            }
        }

        /// <summary>
        /// Writes trace information, a message, and event information to the listener specific output
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that represents physical and logical context for this event</param>
        /// <param name="source">a name of the trace source that delivered the trace data</param>
        /// <param name="eventType">the type of event that has caused the trace</param>
        /// <param name="id">the id of the event</param>
        /// <param name="format">a format string</param>
        /// <param name="args">an object array containing zero or more objects to format</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            if (!IsEventLogged(id))
            {
                return;
            }

            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, format, args, null, null))
            {
                if (args == null || args.Length == 0)
                {
                    InternalWriteEvent(eventCache, source, eventType, id, format);
                }
                else
                {
                    InternalWriteEvent(eventCache, source, eventType, id, string.Format(format, args));
                }
            }
        }

        /// <summary>
        /// Writes trace information, a message, and event information to the listener specific output
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that represents physical and logical context for this event</param>
        /// <param name="source">a name of the trace source that delivered the trace data</param>
        /// <param name="eventType">the type of event that has caused the trace</param>
        /// <param name="id">the id of the event</param>
        /// <param name="message">the message to write</param>
        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            if (!IsEventLogged(id))
            {
                return;
            }

            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, message, null, null, null))
            {
                InternalWriteEvent(eventCache, source, eventType, id, message);
            }
        }

        /// <summary>
        /// Saves actualy trace event
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that represents physical and logical context for this event</param>
        /// <param name="source">a name of the trace source that delivered the trace data</param>
        /// <param name="eventType">the type of event that has caused the trace</param>
        /// <param name="id">the id of the event</param>
        /// <param name="message">the message to write</param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", MessageId = "Args")]
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Environment.TickCount")]
        protected virtual void InternalWriteEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            string prefix;
            string wholeString = FormatEventString(eventCache, source, eventType, id, message, out prefix);
            if (isEnabled(ReadableTraceOutputOptions.OutputDebugString) && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                if (Debugger.IsLogging())
                {
                    Debugger.Log(0, null, wholeString);
                }
                else
                {
                    OutputDebugString(wholeString);
                }
            }

            if (isEnabled(ReadableTraceOutputOptions.OutputConsole))
            {
                var rd = new StringReader(string.Format("{0} {1}", prefix.Replace("\t", " "), (message ?? string.Empty).TrimEnd(Array.Empty<char>())));
                string line;
                while ((line = rd.ReadLine()) != null)
                {
                    Console.WriteLine("# {0}", line);
                }
            }

            if (Writer != TextWriter.Null)
            {
                lock (_locker)
                {
                    base.Write(wholeString);
                }

                // this prevents flush before last trace event has finished writing
                var writer = Writer as SharedWriter;
                if (writer != null)
                {
                    writer.EventCompleted();
                }
            }
        }

        /// <summary>
        /// Formats event string from the arguments
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that represents physical and logical context for this event</param>
        /// <param name="source">a name of the trace source that delivered the trace data</param>
        /// <param name="eventType">the type of event that has caused the trace</param>
        /// <param name="eventId">the id of the event</param>
        /// <param name="message">the message to write</param>
        /// <param name="prefix">content to use as prefix for trace lines</param>
        /// <returns>formatted string that contains event data</returns>
        protected string FormatEventString(TraceEventCache eventCache, string source, TraceEventType eventType, int eventId, string message, out string prefix)
        {
            message = message ?? string.Empty;
            var sb = new StringBuilder(message.Length * 2); // it will probably be longer than the message because contains timestamps, headers

            if (string.IsNullOrEmpty(source))
            {
                source = "n/a";
            }

            if (isEnabled(TraceOptions.DateTime))
            {
                sb.Append(TimeFormatter.FormatTime(eventCache, 7, isEnabled(ReadableTraceOutputOptions.LocalTime)));
                sb.Append("\t");
            }

            if (isEnabled(TraceOptions.Timestamp))
            {
                sb.Append(eventCache.Timestamp.ToString().PadRight(16));
                sb.Append("\t");
            }

            if (isEnabled(ReadableTraceOutputOptions.Host))
            {
                sb.Append("Host=" + _machineName.PadRight(12) + "\t");
            }

            if (isEnabled(ReadableTraceOutputOptions.AppDomainId))
            {
                sb.Append("AID=" + AppDomain.CurrentDomain.Id.ToString("x8") + "\t");
            }

            if (isEnabled(ReadableTraceOutputOptions.AppDomainFriendlyName))
            {
                sb.Append("AFN=" + AppDomain.CurrentDomain.FriendlyName.PadRight(12) + "\t");
            }

            if (isEnabled(TraceOptions.ProcessId))
            {
                sb.Append("PID=" + eventCache.ProcessId.ToString("x8") + "\t");
            }

            if (isEnabled(TraceOptions.ThreadId))
            {
                sb.Append("TID=" + eventCache.ThreadId + "\t");
            }

            var fields = Fields;
            if (fields.Count > 0)
            {
                foreach (var pair in fields)
                {
                    sb.Append(pair.Key);
                    sb.Append('=');
                    sb.Append(pair.Value);
                    sb.Append('\t');
                }
            }

            if (isEnabled(ReadableTraceOutputOptions.RequestId))
            {
                string reqId = LogicalFlow.LastOrDefault<LogicalFlowRequest>()?.Name ?? "";
                sb.Append("RID=" + reqId.PadRight(16) + "\t");
            }

            if (isEnabled(ReadableTraceOutputOptions.Source))
            {
                sb.Append("Src=" + source.PadRight(32) + "\t");
            }

            if (isEnabled(ReadableTraceOutputOptions.EventType))
            {
                sb.Append("Type=" + eventType.ToString().PadRight(16) + "\t");
            }

            if (isEnabled(ReadableTraceOutputOptions.EventId))
            {
                sb.Append("ID=" + eventId.ToString().PadRight(8) + "\t");
            }

            prefix = sb.ToString();
            sb.Length = 0;

            // Replace new lines with proper indentation
            bool hasFields = TraceEventFormatAttribute.FindAssociatedAttribute(message)?.HasFields == true;
            message = NormalizeMessage(message, hasFields);
            foreach (string row in message.Split('\n'))
            {
                sb.Append(prefix);
                sb.Append(row.TrimEnd(Array.Empty<char>()));
                sb.AppendLine(" ");
            }

            if (isEnabled(TraceOptions.Callstack) && !isEnabled(ReadableTraceOutputOptions.SingleLine))
            {
                sb.AppendLine("CallStack:");
                foreach (string row in createCallStack(eventCache).Split('\n'))
                {
                    sb.Append(prefix);
                    sb.Append(row.TrimEnd(Array.Empty<char>()));
                    sb.AppendLine(" ");
                }
            }

            // remove trailing whitespace
            while (sb.Length > 0 && char.IsWhiteSpace(sb[sb.Length - 1])) --sb.Length;
            sb.AppendLine();

            return sb.ToString();
        }

        public string NormalizeMessage(string message, bool hasFields)
        {
            if (message == null) return string.Empty;

            if (hasFields)
            {
                if (!_redactPatternSet)
                {
                    string redactPattern = GetAttribute("redactPattern");
                    if (redactPattern != null)
                        _redactPattern = new Regex(redactPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                    redactPattern = GetAttribute("redactPatternNot");
                    if (redactPattern != null)
                        _redactPatternNot = new Regex(redactPattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

                    _redactPatternSet = true;
                }

                if (_redactPattern != null || _redactPatternNot != null)
                {
                    message = LogEvent.TransformFieldValues(message, (k, v) =>
                        (_redactPattern == null || _redactPattern.IsMatch(k)) &&
                        (_redactPatternNot == null || !_redactPatternNot.IsMatch(k)) ? "-#-" : v);
                }
            }

            if (message.Contains("\t")) message = message.Replace("\t", " ");
            if (message.Contains("\r")) message = message.Replace("\r", " ");

            if (isEnabled(ReadableTraceOutputOptions.SingleLine) && message.Contains("\n"))
            {
                // we are doing this funky thing to make multiline messages fit on a single line in an readable way
                // we are going to use another funky symbol ␤ that looks like Carriage return + Line feed. http://en.wikipedia.org/wiki/Enter_key

                var null_source_message = new StringBuilder(message.Length);
                int pos = 0;
                var lastWhiteSpace = ' ';
                do
                {
                    int sourceLen = message.IndexOfAny(s_chBegin, pos);
                    if (sourceLen == -1)
                    {
                        // copies the [pos, length) part
                        null_source_message.Append(message, pos, message.Length - pos);
                        break;
                    }
                    else if (sourceLen != pos)
                    {
                        // copies the [pos, sourceLen) part
                        null_source_message.Append(message, pos, sourceLen - pos);
                    }

                    switch (message[sourceLen])
                    {
                        case '[':
                            {
                                null_source_message.Append(message[sourceLen]);
                                lastWhiteSpace = '␤';
                                break;
                            }
                        case ']':
                            {
                                null_source_message.Append(message[sourceLen]);
                                lastWhiteSpace = ' ';
                                break;
                            }
                        case '\r':
                            {
                                // skip
                                break;
                            }
                        default:
                            {
                                // this will be '\n', replaced by the current separator
                                null_source_message.Append(lastWhiteSpace);
                                break;
                            }
                    }

                    pos = sourceLen + 1;
                } while (true);

                message = null_source_message.ToString();
            }
            return message;
        }

        /// <summary>
        /// Writes trace and event information to the listener specific output. (override)
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that represents physical and logical context for this event</param>
        /// <param name="source">a name of the trace source that delivered the trace data</param>
        /// <param name="eventType">the type of event that has caused the trace</param>
        /// <param name="id">the id of the event</param>
        /// <param name="data">the trace data to emit</param>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, object data)
        {
            if (!IsEventLogged(id))
            {
                return;
            }

            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, null, null, data, null))
            {
                InternalWriteEvent(eventCache, source, eventType, id, data == null ? string.Empty : data.ToString());
            }
        }

        /// <summary>
        /// Writes trace and event information to the listener specific output.
        /// </summary>
        /// <param name="eventCache"><see cref="TraceEventCache"/> that represents physical and logical context for this event</param>
        /// <param name="source">a name of the trace source that delivered the trace data</param>
        /// <param name="eventType">the type of event that has caused the trace</param>
        /// <param name="id">the id of the event</param>
        /// <param name="data">the trace data to emit</param>
        public override void TraceData(TraceEventCache eventCache, string source, TraceEventType eventType, int id, params object[] data)
        {
            if (!IsEventLogged(id))
            {
                return;
            }

            if (Filter == null || Filter.ShouldTrace(eventCache, source, eventType, id, null, null, null, data))
            {
                var sb = new StringBuilder();
                if (data != null)
                {
                    for (var x = 0; x < data.Length; x++)
                    {
                        if (x > 0)
                        {
                            sb.Append(", ");
                        }

                        if (data[x] != null)
                        {
                            sb.Append(data[x]);
                        }
                    }
                }
                TraceEvent(eventCache, source, eventType, id, sb.ToString());
            }
        }

        /// <summary>
        /// Fail occurred in the application, both message and detailMessage provided
        /// </summary>
        /// <param name="message">fail message/title</param>
        /// <param name="detailMessage">details</param>
        /// <remarks>Overridden to be able to trace exceptions and fails</remarks>
        [SuppressMessage("Microsoft.Reliability", "CA2002:DoNotLockOnObjectsWithWeakIdentity")]
        [SuppressMessage("Microsoft.Interoperability", "CA1404:CallGetLastErrorImmediatelyAfterPInvoke")]
        public override void Fail(string message, string detailMessage)
        {
            if (message == null)
            {
                message = string.Empty;
            }

            lock (_locker)
            {
                if (!IsTraceEnabled)
                {
                    return;
                }

                var eventCache = new TraceEventCache();
                using (var sb = new StringWriter())
                {
                    // format:
                    // - detail and callstack are optional
                    // - detail is shown only when exists
                    // - callstack is shown only when the FailCallstack option is enabled
                    sb.WriteLine("Fail: " + message);

                    if (!string.IsNullOrEmpty(detailMessage))
                    {
                        if (detailMessage.Contains("\n"))
                        {
                            sb.WriteLine("Fail details: ");

                            foreach (string row in detailMessage.Split('\n'))
                            {
                                sb.WriteLine(IndentString + row);
                            }
                        }
                        else
                        {
                            sb.WriteLine("Fail details: " + detailMessage);
                        }
                    }

                    if (isEnabled(ReadableTraceOutputOptions.FailCallstack))
                    {
                        sb.WriteLine("Fail Stack:");
                        sb.Write(createCallStack(null));
                    }

                    sb.Flush();

                    TraceEvent(new TraceEventCache(), AppName, TraceEventType.Error, 0, sb.GetStringBuilder().ToString());
                }
            }
        }

        private string createCallStack(TraceEventCache eventCache)
        {
            string[] callstackWithoutThis = (eventCache == null ? Environment.StackTrace : eventCache.Callstack).Split('\n');
            var sb = new StringBuilder();
            foreach (string row in callstackWithoutThis)
            {
                // filter out this dll's calls as we know they are Diagnostics calls prior to this call
                if (!row.Contains("System.Environment.get_StackTrace") && !row.Contains("System.Diagnostics.Trace") && !row.Contains("Obrabex.Common.Diagnostics."))
                {
                    sb.AppendLine(IndentString + row.Trim());
                }
            }
            return sb.ToString();
        }

        private bool isEnabled(ReadableTraceOutputOptions opts)
        {
            return ((opts & ExtraOptions) != 0);
        }

        private bool isEnabled(TraceOptions opts)
        {
            return ((opts & TraceOutputOptions) != 0);
        }

        /// <summary>
        /// Writes accumulated message, for internal use
        /// </summary>
        /// <param name="message">part of the message</param>
        public override void Write(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            lock (_locker)
            {
                // NOTE:
                // assuming that message part is coming as a whole part and doesn't contain '\n' inside
                if (message.Contains("\n"))
                {
                    string[] messages = message.Split(new[] { '\n' });
                    if (messages.Length != 0)
                    {
                        string wholeMessage = _currentString;
                        _currentString = string.Empty;
                        WriteLine(wholeMessage + messages[0]);

                        for (int i = 1; i < messages.Length - 1; ++i)
                        {
                            WriteLine(messages[i]);
                        }

                        if (messages.Length > 1)
                        {
                            _currentString = messages[messages.Length - 1];
                        }
                    }
                }
                else
                {
                    _currentString += message;
                }
            }
        }

        /// <summary>
        /// Writes trace trailing line which signals end of the sequence, with message. (override)
        /// </summary>
        /// <param name="message">Message</param>
        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.AppDomain.set_TargetFrameworkName(System.String)")]
        public override void WriteLine(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                return;
            }

            var eventCache = new TraceEventCache();

            if (!IsTraceEnabled)
            {
                return;
            }

            lock (_locker)
            {
                TraceEvent(eventCache, AppName, TraceEventType.Information, 0, _currentString + message);
                _currentString = string.Empty;
            }
        }

        private static readonly char[] s_chBegin = new char[] { '\n', '\r', '[', ']' };
    }
}
