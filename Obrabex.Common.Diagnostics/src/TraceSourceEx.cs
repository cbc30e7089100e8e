/*
 * Extends TraceSource so that events are written from formats attached to event-code structs, with
 * level, filter and event-number checks done before message text is built. The configuration
 * attributes "events", "options" and "customFilter" are read from Attributes on first use and
 * cached in fields. Trace calls funnel into traceCore, which gates on the switch, looks up the
 * code's format, converts arguments through an optional convertor and passes the formatted text to
 * the optional filter and then TraceEvent. Create lets a dotted source inherit its parent's switch
 * and listeners when configuration left its level unset, and TraceSourceEx<T> forwards to one
 * source with a fixed code type.
 */
using System;
using System.Diagnostics;

namespace Obrabex.Common.Diagnostics
{
    public class TraceSourceEx : TraceSource, ITraceSource
    {
        /// <summary>
        /// Set once CustomFilter has been read or assigned, so that a null _customFilter is not
        /// searched for again.
        /// </summary>
        volatile bool _customFilterSet;
        string _customFilter;
        /// <summary>
        /// Null until first read; caches the computed LogExceptionStacktrace value.
        /// </summary>
        bool? _logExceptionStacktrace;
        /// <summary>
        /// Null until GetOption first parses the "options" attribute; later attribute changes are
        /// not seen.
        /// </summary>
        System.Collections.Generic.Dictionary<string, string> _options;

        /// <summary>
        /// Null until IsEventLogged first parses the "events" attribute.
        /// </summary>
        TraceEventRange[] _ranges;

        static readonly object[] s_empty = new object[0];

        /// <summary>
        /// Either set by a constructor or created lazily from _defaultArgumentConvertor by
        /// getConvertor.
        /// </summary>
        ITraceArgumentConvertor _convertor;

        readonly EventFilter _filter;

        /// <summary>
        /// Returning false suppresses the event. formatter builds the message on demand, and text
        /// it produces is reused instead of being formatted again.
        /// </summary>
        public delegate bool EventFilter(TraceEventType eventType, int code, Func<string> formatter);

        readonly Type _defaultArgumentConvertor;

        public TraceSourceEx(string name, SourceLevels defaultLevel, Type defaultArgumentConvertor) : this(name, defaultLevel, defaultArgumentConvertor, null)
        {
        }

        public TraceSourceEx(string name, SourceLevels defaultLevel, Type defaultArgumentConvertor, EventFilter filter) : base(name, defaultLevel)
        {
            _defaultArgumentConvertor = defaultArgumentConvertor;
            _filter = filter;
        }

        public TraceSourceEx(string name, SourceLevels defaultLevel, ITraceArgumentConvertor convertor, EventFilter filter) : base(name, defaultLevel)
        {
            _convertor = convertor;
            _filter = filter;
        }

        public TraceSourceEx(string name, SourceLevels defaultLevel) : this(name, defaultLevel, (ITraceArgumentConvertor)null, null)
        {
        }

        public static TraceSourceEx Create(string name)
        {
            return Create(name, (Type)null, (EventFilter)null);
        }

        public static TraceSourceEx Create(string name, Type defaultConvertor)
        {
            return Create(name, defaultConvertor, null);
        }

        /// <summary>
        /// Example: "A.B.C" with no configured level inherits from "A.B", which may in turn inherit
        /// from "A". A name without a dot starts at default(SourceLevels), which is Off.
        /// </summary>
        public static TraceSourceEx Create(string name, Type defaultConvertor, EventFilter filter)
        {
            if (string.IsNullOrEmpty(name) || name.IndexOf('.') == -1)
            {
                return new TraceSourceEx(name, default(SourceLevels), defaultConvertor, filter);
            }
            // If the switch still holds this unusual level after construction, nothing replaced
            // the default level.
            var sl = (SourceLevels)0xAAAA;  //sentinel level
            var result = new TraceSourceEx(name, sl, defaultConvertor, filter);
            if (result.Switch.Level != sl) //modified from config
            {
                return result;
            }

            //if equal then not modified from config
            var parent = TraceSourceEx.Create(name.Substring(0, name.LastIndexOf('.')), defaultConvertor);
            // The switch object is shared, so a level change on either source is seen by both.
            result.Switch = parent.Switch;
            result.Listeners.Clear();
            result.Listeners.AddRange(parent.Listeners);
            return result;
        }

        /// <summary>
        /// When no convertor type is given, SquareTraceConvertor is the type that getConvertor
        /// instantiates.
        /// </summary>
        public static TraceSourceEx<T> Create<T>(string name, Type defaultConvertor = null, EventFilter filter = null) where T : struct
        {
            return new TraceSourceEx<T>(Create(name, defaultConvertor ?? typeof(SquareTraceConvertor), filter));
        }

        /// <summary>
        /// Check to see whether level is enabled
        /// </summary>
        public bool IsInformation
        {
            get
            {
                return Switch.ShouldTrace(TraceEventType.Information);
            }
        }

        /// <summary>
        /// Check to see whether Verbose is enabled
        /// </summary>
        public bool IsVerbose
        {
            get
            {
                return Switch.ShouldTrace(TraceEventType.Verbose);
            }
        }

        /// <summary>
        /// True for any level except Off. traceCore uses this as a first check while the event's
        /// own level is still unknown.
        /// </summary>
        public bool IsEnabled()
        {
            return Switch.Level != SourceLevels.Off;
        }

        /// <summary>
        /// Check to see whether WebActivity is enabled
        /// </summary>
        public bool IsActivity
        {
            get
            {
                return Switch.ShouldTrace(TraceEventType.Start) || Switch.ShouldTrace(TraceEventType.Stop);
            }
        }

        public System.IDisposable BeginScope<TState>(TState state)
        {
            // Scopes are not supported, so callers receive null.
            return null;
        }

        public bool IsEnabled(TraceEventType tv)
        {
            return Switch.ShouldTrace(tv);
        }

        /// <summary>
        /// An event passes when the switch accepts logLevel, the filter (if any) returns true and
        /// eventId lies in the configured ranges. The filter runs before the range check, and a
        /// message it formats is kept in fmt, so formatter runs at most once. A null formatter or a
        /// null message writes nothing.
        /// </summary>
        public void Log<TState>(TraceEventType logLevel, int eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            if (Switch.ShouldTrace(logLevel))
            {
                string fmt = null;
                if ((_filter == null || _filter(logLevel, eventId, () => fmt = formatter?.Invoke(state, exception))) && IsEventLogged(eventId))
                {
                    if (fmt == null) fmt = formatter?.Invoke(state, exception);
                    if (fmt != null)
                    {
                        TraceEvent(logLevel, eventId, fmt);
                    }
                }
            }
        }

        /// <summary>
        /// used for internal debugging.
        /// </summary>
        /// <param name="text"></param>
        [Conditional("DEBUG")]
        public void TraceDebug(string text)
        {
            // Calls are dropped from callers compiled without DEBUG. The text is logged as event
            // 0, so an "events" setting that excludes 0 silences it, and any exception is
            // swallowed.
            try
            {
                if (_filter == null || _filter(TraceEventType.Verbose, 0, () => text))
                {
                    if (IsEventLogged(0))
                        TraceEvent(TraceEventType.Verbose, 0, text);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Works like TraceDebug, but the call is kept wherever the caller is compiled with TRACE.
        /// </summary>
        [Conditional("TRACE")]
        public void TraceVerbose(string text)
        {
            try
            {
                if (_filter == null || _filter(TraceEventType.Verbose, 0, () => text))
                {
                    if (IsEventLogged(0))
                        TraceEvent(TraceEventType.Verbose, 0, text);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides the base TraceInformation. It adds the filter and the event-0 range check, then
        /// writes through the base method at Information level.
        /// </summary>
        [Conditional("TRACE")]
        public void TraceInformation(string text)
        {
            try
            {
                if (_filter == null || _filter(TraceEventType.Information, 0, () => text))
                {
                    if (IsEventLogged(0))
                        base.TraceInformation(text);
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// The overloads below all reach traceCore. The params versions wrap the array in a lambda,
        /// and the Func form lets callers skip building arguments when the event is disabled.
        /// </summary>
        [Conditional("TRACE")]
        public void Trace<EventCode>(EventCode code, Func<object[]> arguments) where EventCode : struct
        {
            traceCore(null, code, arguments);
        }
        [Conditional("TRACE")]
        public void Trace<EventCode>(TraceEventType etOverride, EventCode code, Func<object[]> arguments) where EventCode : struct
        {
            traceCore((TraceEventType?)etOverride, code, arguments);
        }
        [Conditional("TRACE")]
        public void Trace<EventCode>(EventCode code, params object[] arguments) where EventCode : struct
        {
            traceCore<EventCode>(null, code, () => arguments);
        }
        [Conditional("TRACE")]
        public void Trace<EventCode>(TraceEventType etOverride, EventCode code, params object[] arguments) where EventCode : struct
        {
            traceCore<EventCode>(etOverride, code, () => arguments);
        }

        /// <summary>
        /// The level check and format lookup come before arguments() is invoked, so argument
        /// building is skipped for disabled events. Any exception, including those from the
        /// convertor, formatting or listeners, is swallowed.
        /// </summary>
        void traceCore<EventCode>(TraceEventType? etOverride, EventCode code, Func<object[]> arguments) where EventCode : struct
        {

            // Without an override the event's level is not yet known, so only Off is rejected
            // here; the exact check follows once the format is found.
            if (etOverride.HasValue ? !IsEnabled(etOverride.Value) : !IsEnabled())
            {
                return;
            }
            try
            {
                var attribute = TraceEventFormatAttribute.GetFormat(code);
                if (!IsEventLogged(Convert.ToInt32(code)))
                    return;
                if (!etOverride.HasValue)
                {
                    if (!Switch.ShouldTrace(attribute.EventType))
                        return;
                    etOverride = attribute.EventType;
                }

                // Arguments are fitted to the format's count. With an ArgumentCount of 2, [a, b,
                // c] becomes [a', b'] and [a] becomes [a', null].
                var newarguments = new object[attribute.ArgumentCount];
                var args = (arguments != null ? arguments() : null) ?? s_empty;
                var length = Math.Min(newarguments.Length, args.Length);
                var cnv = getConvertor();
                for (var i = 0; i < length; i++)
                {
                    var item = args[i];
                    // Without a convertor only exceptions are rewritten, honouring
                    // LogExceptionStacktrace; other values pass unchanged.
                    newarguments[i] = cnv != null ? cnv.Convert(attribute, item) : item is Exception e ? SquareTraceConvertor.FormatException(e, LogExceptionStacktrace) : item;
                }

                string fmt = null;
                // The code reaches the filter as an int through Convert.ToInt32, and the lambda
                // caches the formatted text for reuse below.
                if (_filter != null && !_filter(etOverride.Value, Convert.ToInt32(code), () => fmt = string.Format(attribute.FormatString, newarguments)))
                    return;

                if (fmt == null)
                    fmt = string.Format(attribute.FormatString, newarguments);

                if (fmt != null)
                {
                    // The formatted text is registered with its attribute before it is written.
                    TraceEventFormatAttribute.RegisterAssociatedAttribute(fmt, attribute);
                    TraceEvent(etOverride.Value, Convert.ToInt32(code), fmt);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Supported attributes = {{"customFilter", "options", "events"}}
        /// </summary>
        /// <returns></returns>
        protected override string[] GetSupportedAttributes()
        {
            // TraceSource admits only these configuration attributes into Attributes, which the
            // lazy readers below search.
            return new string[] { "customFilter", "options", "events" };
        }

        public bool IsTraceEnabled
        {
            get
            {
                // True when event 0 passes the configured ranges.
                return IsEventLogged(0);
            }
        }

        public bool IsEventLogged(ValueType eventNo)
        {
            // The boxed value must be an int or an enum whose underlying type is int; anything
            // else throws InvalidCastException on unboxing.
            return IsEventLogged((int)eventNo);
        }

        public bool IsEventLogged(int eventNo)
        {
            // Parsed on the first call and cached. If "events" appears more than once, the last
            // one wins; without it, every number from 0 up is allowed.
            if (_ranges == null)
            {
                TraceEventRange[] attr = null;
                foreach (System.Collections.DictionaryEntry keyValue in Attributes)
                {
                    if (keyValue.Key.ToString().ToLower() == "events" && keyValue.Value != null)
                        attr = TraceEventRange.Parse(keyValue.Value.ToString());
                }
                _ranges = attr ?? TraceEventRange.Parse(null);
            }
            return TraceEventRange.IsInRange(_ranges, eventNo);
        }

        public string GetOption(string optionName)
        {
            return GetOption(optionName, null);
        }

        /// <summary>
        /// Example: options="stackTrace=false;verbose" yields stackTrace "false" and verbose "1".
        /// Names match case-insensitively, ':' works like '=', text after a second separator is
        /// dropped, and a later duplicate name overwrites an earlier one.
        /// </summary>
        public string GetOption(string optionName, string defaultValue)
        {
            if (_options == null)
            {
                var dict = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (System.Collections.DictionaryEntry keyValue in Attributes)
                {
                    if (keyValue.Key.ToString().ToLower() == "options")
                    {
                        foreach (var option in keyValue.Value.ToString().Split(';'))
                        {
                            var nv = option.Split(':', '=');
                            dict[nv[0].Trim()] = nv.Length == 1 ? "1" : nv[1].Trim();
                        }
                        // Only the first "options" attribute is used.
                        break;
                    }
                }
                _options = dict;
            }

            if (!_options.TryGetValue(optionName, out var result))
                return defaultValue;

            return result;
        }

        public string CustomFilter
        {
            get
            {
                // The "customFilter" attribute is read once. If it is absent the value stays null
                // and is not searched for again.
                if (!_customFilterSet)
                {
                    foreach (System.Collections.DictionaryEntry keyValue in Attributes)
                    {
                        if (keyValue.Key.ToString().ToLower() == "customfilter")
                        {
                            _customFilter = keyValue.Value.ToString();
                            break;
                        }
                    }
                    _customFilterSet = true;
                }

                return _customFilter;
            }
            set
            {
                // Assigning marks the value as set, so the configured attribute is not read
                // afterwards.
                _customFilter = value;
                _customFilterSet = true;
            }
        }

        public bool LogExceptionStacktrace
        {
            // Option "stackTrace" defaults to "true". "true"/"1" and "false"/"0" are fixed, while
            // any other value follows IsVerbose at the first read. The result is cached, so later
            // switch changes do not alter it.
            get => _logExceptionStacktrace ?? (_logExceptionStacktrace = GetOption("stackTrace", "true").ToLowerInvariant() switch
            {
                "true" or "1" => true,
                "false" or "0" => false,
                _ => IsVerbose,
            }).Value;
            set => _logExceptionStacktrace = value;
        }

        public void TraceLine<EventCode>(EventCode code, string message) where EventCode : struct
        {
            // The message is written as given under the code's event type and number; neither the
            // filter nor the event ranges are consulted.
            var attribute = TraceEventFormatAttribute.GetFormat(code);
            TraceEvent(attribute.EventType, Convert.ToInt32(code), message);
        }

        public string Format<EventCode>(EventCode code, params object[] arguments) where EventCode : struct
        {
            string strFormat = null;
            try
            {
                var attribute = TraceEventFormatAttribute.GetFormat(code);
                // Missing arguments are padded with empty strings up to ArgumentCount plus five. A
                // format needing 3 with 1 supplied gets 8 slots, the last 7 empty.
                if (arguments.Length < attribute.ArgumentCount)
                {
                    var n = new object[attribute.ArgumentCount + 5];
                    Array.Copy(arguments, n, arguments.Length);
                    for (var i = arguments.Length; i < n.Length; i++)
                        n[i] = string.Empty;
                    arguments = n;
                }

                strFormat = attribute.FormatString;

                var cnv = getConvertor();
                // The padding values also pass through the convertor.
                if (cnv != null)
                {
                    var newargs = new object[arguments.Length];
                    for (var i = 0; i < newargs.Length; i++)
                    {
                        newargs[i] = cnv.Convert(attribute, arguments[i]);
                    }

                    arguments = newargs;
                }

                // With no arguments the format string is returned untouched, so literal braces
                // survive. A format or argument error also returns the raw format string, or null
                // if the error came before it was read.
                return arguments.Length == 0 ? strFormat : string.Format(strFormat, arguments);
            }
            catch (ArgumentException)
            {
                return strFormat;
            }
            catch (FormatException)
            {
                return strFormat;
            }
        }

        ITraceArgumentConvertor getConvertor()
        {
            // The default type is instantiated once, with this source as its constructor argument,
            // and only when no convertor was supplied. With neither, null is returned and callers
            // use the arguments without conversion.
            if (_convertor == null && _defaultArgumentConvertor != null)
            {
                _convertor = (ITraceArgumentConvertor)Activator.CreateInstance(_defaultArgumentConvertor, this);
            }
            return _convertor;
        }

        string ITraceSource.Name => Name;
    }

    /// <summary>
    /// Binds a source to event-code type T so that callers pass only codes of that type; every
    /// member forwards to the wrapped source.
    /// </summary>
    public class TraceSourceEx<T> : ITraceSource<T>, ITraceSource where T : struct
    {
        readonly TraceSourceEx _source;

        public TraceSourceEx(TraceSourceEx source)
        {
            _source = source ?? throw new ArgumentNullException(nameof(source));
        }

        public TraceSourceEx BaseSource => _source;

        public Type EventType => typeof(T);

        public bool IsEnabled(T code)
        {
            // code is boxed into the ValueType overload, so T must be int or an int-based enum.
            return _source.IsEventLogged(code);
        }

        public void Trace(T code, Func<object[]> arguments)
        {
            // The target Trace methods are Conditional("TRACE"), so these forwarding calls
            // disappear when this code is compiled without TRACE.
            _source.Trace(code, arguments);
        }

        public void Trace(T code, params object[] arguments)
        {
            _source.Trace(code, arguments);
        }

        public void Trace(TraceEventType etOverride, T code, Func<object[]> arguments)
        {
            _source.Trace(etOverride, code, arguments);
        }

        public void Trace(TraceEventType etOverride, T code, params object[] arguments)
        {
            _source.Trace(etOverride, code, arguments);
        }

        public string Name => _source.Name;

        public SourceSwitch Switch => _source.Switch;

        public TraceListenerCollection Listeners => _source.Listeners;

        public IDisposable BeginScope<TState>(TState state)
        {
            return _source.BeginScope(state);
        }

        public bool IsEnabled(TraceEventType logLevel)
        {
            return _source.IsEnabled(logLevel);
        }

        public void Log<TState>(TraceEventType logLevel, int eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            _source.Log(logLevel, eventId, state, exception, formatter);
        }
    }
}
