/*
 * Tracks nested logical operations per async flow and reads tab-separated log streams into events.
 * LogicalFlow pushes an operation onto an immutable LogicalOperationStack held in an AsyncLocal
 * when constructed and pops the top when disposed, so flows must be disposed in reverse order of
 * creation. LogicalFlowRequest and LogicalFlowApplication are operations to push. LogReader keeps
 * a growable byte buffer over a stream; ReadLine cuts it into lines while tracking a logical
 * Position, and Parse groups lines sharing a header into LogEvent objects. GetRange runs Parse
 * over the head and tail of the stream to find the time span, restoring Position afterward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Principal;
using System.Diagnostics;


using System.Threading;
namespace Obrabex.Common.Diagnostics;
/// <summary>
/// Singly linked stack whose nodes never change: Push returns a new node pointing at the old one,
/// so a stack value captured by one async flow keeps its contents while other flows push and pop.
/// </summary>
[Serializable]
internal class LogicalOperationStack<T> : IEnumerable<T>
{
    /// <summary>
    /// Shared sentinel with a null tail; it is the only such node because Push always links to an
    /// existing node, which IsEmpty and Peek depend on.
    /// </summary>
    private static readonly LogicalOperationStack<T> s_empty = new LogicalOperationStack<T>(default(T), null);

    private readonly T _head;

    private readonly LogicalOperationStack<T> _tail;

    public static LogicalOperationStack<T> Empty => s_empty;

    public bool IsEmpty => _tail == null;

    private LogicalOperationStack(T head, LogicalOperationStack<T> tail)
    {
        _head = head;
        _tail = tail;
    }

    public LogicalOperationStack<T> Push(T value)
    {
        return new LogicalOperationStack<T>(value, this);
    }

    public T Peek()
    {
        if (this == s_empty)
        {
            throw new InvalidOperationException("Stack is empty");
        }
        return _head;
    }

    public LogicalOperationStack<T> Pop(out T value)
    {
        value = Peek();
        return _tail;
    }

    public LogicalOperationStack<T> Pop()
    {
        Peek();
        return _tail;
    }

    /// <summary>
    /// Yields from the top down, most recently pushed first; the sentinel yields nothing, so
    /// enumeration stops there.
    /// </summary>
    public IEnumerator<T> GetEnumerator()
    {
        if (_tail != null)
        {
            yield return _head;
            foreach (T item in _tail)
            {
                yield return item;
            }
        }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }
}

/// <summary>
/// Construction pushes the operation for the current async flow, and Dispose pops whatever is on
/// top, not necessarily this instance's operation. Scopes must therefore be disposed in reverse
/// order of creation, normally through nested using blocks, and in the flow that created them.
/// </summary>
[Serializable]
public class LogicalFlow : IDisposable
{
    private static readonly string s_name = typeof(LogicalFlow).FullName;
    /// <summary>
    /// The AsyncLocal value flows into tasks and async calls started after it is set, but values
    /// assigned inside a child async context are not seen by the parent once that context ends;
    /// each flow only replaces its own reference.
    /// </summary>
    private static readonly AsyncLocal<LogicalOperationStack<ILogicalOperation>> s_state = new AsyncLocal<LogicalOperationStack<ILogicalOperation>>();

    private bool _disposed;

    private static LogicalOperationStack<ILogicalOperation> LogicalStack
    {
        get
        {
            // An unset AsyncLocal reads as null, so the sentinel is substituted and callers never
            // get a null stack.
            return s_state.Value ?? LogicalOperationStack<ILogicalOperation>.Empty;
        }
        set
        {
            s_state.Value = value;
        }
    }

    public static IEnumerable<ILogicalOperation> Stack => LogicalStack;

    /// <summary>
    /// Searches from the most recent operation outward and returns the first of type T, or
    /// default(T) when none is pushed; with an application below a request, asking for
    /// LogicalFlowApplication skips the request.
    /// </summary>
    public static T LastOrDefault<T>() where T : ILogicalOperation
    {
        LogicalOperationStack<ILogicalOperation> logicalStack = LogicalStack;
        if (!logicalStack.IsEmpty)
        {
            foreach (ILogicalOperation item in logicalStack)
            {
                if (item is T result)
                {
                    return result;
                }
            }
        }
        return default(T);
    }

    /// <summary>
    /// Most recently pushed operation of this flow, or null when nothing is pushed.
    /// </summary>
    public static ILogicalOperation Current
    {
            get
            {
                LogicalOperationStack<ILogicalOperation> logicalStack = LogicalStack;
                if (!logicalStack.IsEmpty)
                {
                    return logicalStack.Peek();
                }
                return null;
            }
        }



    public LogicalFlow(ILogicalOperation push)
    {
        if (push == null)
        {
            throw new ArgumentNullException("push");
        }
        // Replaces the flow's stack reference with a new node; the previous stack stays intact for
        // any flow that already captured it.
        LogicalStack = LogicalStack.Push(push);
    }

    public void Dispose()
    {
        // Repeated Dispose calls pop only once.
        if (!_disposed)
        {
            LogicalStack = LogicalStack.Pop();
        }
        _disposed = true;
    }
}
[Serializable]
public class LogicalFlowApplication : ILogicalOperation
{
        public static LogicalFlowApplication Default { get; set; }

        
        public Guid Id { get; }

        public string RoleName { get; set; }

        public string RoleInstance { get; set; }

        public string NodeName { get; set; }

        public string Version { get; set; }
    }
    /// <summary>
    /// Operation for one request, carrying an id, a readable name and the UTC creation time.
    /// </summary>
    [Serializable]
    public class LogicalFlowRequest : ILogicalOperation
    {
        public Guid Id { get; }

        public string Name { get; }

        public DateTime CreatedUtc { get; }

        public LogicalFlowRequest()
            : this((string)null)
        {
        }

        public LogicalFlowRequest(string prefix)
            : this(Guid.NewGuid(), prefix)
        {
        }

        public LogicalFlowRequest(Guid id, string prefix)
            : this(id, prefix, '-', '_')
        {
        }

        /// <summary>
        /// The name is the prefix, a '#', and the Base64 form of the nine Guid bytes at indexes 7
        /// to 15, always twelve characters with no padding, with '+' and '/' replaced by plus and
        /// slash ('-' and '_' by default). A null prefix concatenates as empty, so the name then
        /// starts with '#'.
        /// </summary>
        public LogicalFlowRequest(Guid id, string prefix, char plus, char slash)
        {
            Id = id;
            Name = prefix + "#" + Convert.ToBase64String(Id.ToByteArray(), 7, 9).Replace('+', plus).Replace('/', slash);
            CreatedUtc = DateTime.UtcNow;
        }

        private LogicalFlowRequest(Guid id, string name, DateTime created)
        {
            Id = id;
            Name = name;
            CreatedUtc = created;
        }

        /// <summary>
        /// Keeps the name exactly as given instead of deriving it from the id; CreatedUtc is still
        /// the current time.
        /// </summary>
        public static LogicalFlowRequest FromName(Guid id, string name)
        {
            return new LogicalFlowRequest(id, name, DateTime.UtcNow);
        }

        public static LogicalFlowRequest FromName(string name)
        {
            return new LogicalFlowRequest(Guid.NewGuid(), name, DateTime.UtcNow);
        }
    }

    /// <summary>
    /// Reads lines from a stream through its own byte buffer. Position reports the byte offset just
    /// past the last returned line, not how far the stream has been read, so a caller can save it
    /// and later restore it.
    /// </summary>
    public class LogReader : ILogReader<LogEvent>, IDisposable
    {
    /// <summary>
    /// Lookups are case-sensitive because the dictionary uses the default string comparer: "Error"
    /// matches, "error" does not.
    /// </summary>
    private static readonly Dictionary<string, TraceEventType> s_types = getTypes();
    /// <summary>
    /// Passing this to Parse copies every unrecognised key=value field into the event's extra text.
    /// </summary>
    public static readonly string[] AllFields = new string[1] { "*" };

    private Stream _stream;

    /// <summary>
    /// Byte offset of the next unreturned line; ReadLine advances it only when it consumes a line.
    /// </summary>
    private long _offset;

    /// <summary>
    /// _pos to _len is the window of buffered bytes not yet turned into lines.
    /// </summary>
    private int _pos;

    private int _len;

    private string _lastLine;

    /// <summary>
    /// After a live-file retry, this makes ReadLine compare each new line's text before the first
    /// tab with _lastLine.
    /// </summary>
    private bool _abortTimeDifferent;

    /// <summary>
    /// Delay before one extra read at end of stream; null disables the retry.
    /// </summary>
    private TimeSpan? _liveFileRetry;

    private readonly bool _ownsStream;

        public Stream BaseStream => _stream;


        /// <summary>
        /// Setting seeks the underlying stream, so the stream must support seeking, and drops the
        /// buffered bytes and live-file state so reading restarts at exactly that offset.
        /// </summary>
        public virtual long Position
        {
            get
            {
                return _offset;
            }
            set
            {
                _stream.Position = value;
                _offset = value;
                DiscardBufferedData();
            }
        }


        public LogReader(Stream stream)
            : this(stream, liveFile(stream), true)
        {
        }

        public LogReader(Stream stream, bool ownsStream)
            : this(stream, liveFile(stream), ownsStream)
        {
        }

        /// <summary>
        /// Passes false, so the stream is only released, not disposed, when Dispose was never
        /// called.
        /// </summary>
        ~LogReader()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposes the stream only on an explicit Dispose and only when this reader owns it; the
        /// field is cleared either way, so reads that reach the stream afterwards fail.
        /// </summary>
        protected virtual void Dispose(bool dispose)
        {
            if (dispose && _stream != null && _ownsStream)
            {
                _stream.Dispose();
            }
            _stream = null;
        }

        private static Dictionary<string, TraceEventType> getTypes()
        {
            Dictionary<string, TraceEventType> dictionary = new Dictionary<string, TraceEventType>();
            foreach (TraceEventType traceEventType in Enum.GetValues(typeof(TraceEventType)))
            {
                dictionary[traceEventType.ToString()] = traceEventType;
            }
            return dictionary;
        }

    /// <summary>
    /// Starts at 64 KiB and doubles whenever one unfinished line fills it, so line length is
    /// bounded only by memory.
    /// </summary>
    private byte[] _buf = new byte[65536];

    /// <summary>
    /// Only space, tab, LF and CR count here; used to trim field values and the end of the message.
    /// </summary>
    private static bool isWhiteSpace(char c)
    {
        if (c != ' ' && c != '\t' && c != '\n')
        {
            return c == '\r';
        }
        return true;
    }

    /// <summary>
    /// A FileStream whose file was written within the last five seconds gets a 200 ms retry. Other
    /// streams, or any failure reading the file info, get none.
    /// </summary>
    private static TimeSpan? liveFile(Stream stream)
    {
        try
        {
            if (stream is FileStream fileStream && new FileInfo(fileStream.Name).LastWriteTimeUtc > DateTime.UtcNow.AddSeconds(-5.0))
            {
                return TimeSpan.FromMilliseconds(200.0);
            }
            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Position starts at the stream's current position; a stream that cannot report one starts at
    /// 0.
    /// </summary>
    public LogReader(Stream stream, TimeSpan? liveFileRetry, bool ownsStream)
    {
        _ownsStream = ownsStream;
        _stream = stream;
        _offset = 0L;
        try
        {
            _offset = stream.Position;
        }
        catch
        {
        }
        _liveFileRetry = liveFileRetry;
    }

    /// <summary>
    /// Drops buffered bytes without moving the stream, so callers must pair it with a seek, as the
    /// Position setter does.
    /// </summary>
    public virtual void DiscardBufferedData()
    {
        _pos = 0;
        _len = 0;
        _abortTimeDifferent = false;
        _lastLine = null;
    }

    public virtual string ReadLine()
    {
        return ReadLine(CancellationToken.None);
    }

    /// <summary>
    /// Scans buffered bytes for byte 10, decodes the bytes before it as UTF-8 and moves past it.
    /// When no full line is buffered, it compacts, grows and refills the buffer, then loops.
    /// Returns null at end of stream; bytes after the last byte 10 are not returned as a line.
    /// </summary>
    public virtual string ReadLine(CancellationToken cancel)
    {
        while (true)
        {
            for (int i = _pos; i < _len; i++)
            {
                if (_buf[i] != 10)
                {
                    continue;
                }
                int lineLength = i - _pos;
                // A byte 13 just before byte 10 is left out of the text, though _offset below
                // still counts it.
                if (lineLength > 0 && _buf[i - 1] == 13)
                {
                    lineLength--;
                }
                if (_buf.Length >= 3 && _buf[_pos] == 239 && _buf[_pos + 1] == 187 && _buf[_pos + 2] == 191)
                {
                    _pos += 3;
                    _offset += 3;
                    lineLength -= 3;
                }
                string text = Encoding.UTF8.GetString(_buf, _pos, lineLength);
                // Moves Position past this line and its terminator, to the next line's first byte.
                _offset += i - _pos + 1;
                _pos = i + 1;
                // After a live-file retry, a line whose text before the first tab differs from
                // the previous line's ends reading with null; that line is consumed and not kept
                // as _lastLine.
                if (_abortTimeDifferent && _lastLine != null)
                {
                    int lastLineTab = _lastLine.IndexOf('\t');
                    int tab = text.IndexOf('\t');
                    if (lastLineTab != -1 && tab != -1 && _lastLine.Substring(0, lastLineTab) != text.Substring(0, tab))
                    {
                        return null;
                    }
                }
                _lastLine = text;
                return _lastLine;
            }
            // Moves unread bytes to the front so the free space after them is as large as possible
            // before the next read.
            if (_pos < _len && _pos != 0)
            {
                int remaining = _len - _pos;
                Buffer.BlockCopy(_buf, _pos, _buf, 0, remaining);
                _pos = 0;
                _len = remaining;
            }
            // Doubles the buffer when a partial line fills it; a line longer than 65,536 bytes
            // grows it to 131,072 before the next read.
            if (_buf.Length == _len)
            {
                byte[] grown = new byte[_buf.Length * 2];
                Buffer.BlockCopy(_buf, 0, grown, 0, _buf.Length);
                _buf = grown;
            }
            int bytesRead = _stream.Read(_buf, _len, _buf.Length - _len);
            if (bytesRead == 0)
            {
                // At end of stream, if the last returned line ended with a space, a live file gets
                // one more read after the retry delay, because Parse treats that space as an event
                // still awaiting its closing line. The wait honours a cancellable token and throws
                // once it is cancelled.
                if (_lastLine != null && _liveFileRetry.HasValue && _lastLine.EndsWith(" "))
                {
                    if (!cancel.CanBeCanceled)
                    {
                        Thread.Sleep(_liveFileRetry.Value);
                    }
                    else
                    {
                        cancel.WaitHandle.WaitOne(_liveFileRetry.Value);
                        cancel.ThrowIfCancellationRequested();
                    }
                    bytesRead = _stream.Read(_buf, _len, _buf.Length - _len);
                    // From here on, each new line is checked against _lastLine as above.
                    _abortTimeDifferent = true;
                }
                if (bytesRead == 0)
                {
                    return null;
                }
            }
            _len += bytesRead;
        }
    }

    /// <summary>
    /// Reads events from the start until Position passes 64 KiB, taking the earliest and latest
    /// times there. If any event was found, it then reads every event in the last 64 KiB to raise
    /// the end time. The start comes only from the head sample; for a 10 MB file only about the
    /// first and last 64 KiB are parsed, while a shorter file is parsed twice.
    /// </summary>
    public virtual LogTimeRange GetRange(CancellationToken cancel)
    {
        DateTime? start = null;
        DateTime? end = null;
        long position = Position;
        Position = 0L;
        foreach (LogEvent item in Parse())
        {
            if (!end.HasValue || end.Value < item.TimeUtc)
            {
                end = item.TimeUtc;
            }
            if (!start.HasValue || start.Value > item.TimeUtc)
            {
                start = item.TimeUtc;
            }
            // Checked after the event is counted, so the event that crosses 64 KiB is still
            // included.
            if (Position > 65536)
            {
                break;
            }
        }
        if (start.HasValue)
        {
            // Seeks to the last 64 KiB, or to 0 for a shorter stream.
            Position = Math.Max(0L, BaseStream.Length - 65536);
            DiscardBufferedData();
            // The tail read may begin mid-line, so that partial line is read and discarded.
            ReadLine(cancel);
            foreach (LogEvent logEvent in Parse())
            {
                if (!end.HasValue || end.Value < logEvent.TimeUtc)
                {
                    end = logEvent.TimeUtc;
                }
            }
        }
        // Restores the caller's position so GetRange does not disturb ongoing reading.
        Position = position;
        return new LogTimeRange(start, end);
    }

    /// <summary>
    /// Lazy: the file opens on the first MoveNext and closes when enumeration finishes or the
    /// enumerator is disposed, so a partly enumerated result must be disposed to release the file.
    /// </summary>
    public static IEnumerable<LogEvent> ParseFile(string file, string[] otherFields = null)
    {
        using LogReader source = CreateFromFile(file);
        foreach (LogEvent logEvent in source.Parse(otherFields, CancellationToken.None))
        {
            yield return logEvent;
        }
    }

    public IEnumerable<LogEvent> Parse()
    {
        return Parse(null, CancellationToken.None);
    }

    public IEnumerable<LogEvent> Parse(CancellationToken cancel)
    {
        return Parse(null, cancel);
    }

    /// <summary>
    /// Each data line holds a timestamp, then key=value fields, then the message after the last
    /// tab. Empty lines, lines starting with '#' and lines with no tab are skipped. Following lines
    /// whose text up to that last tab is identical are joined into one message. A first line ending
    /// in a space opens a group that runs through the next same-header line without one; a first
    /// line without one collects same-header lines until one ends in a space.
    /// </summary>
    public virtual IEnumerable<LogEvent> Parse(string[] otherFields, CancellationToken cancel)
    {
        StringBuilder sbText = new StringBuilder();
        StringBuilder le_other = new StringBuilder();
        string line = null;
        bool parseFields = false;
        bool allFields = false;
        Dictionary<string, bool> fields = new Dictionary<string, bool>();
        LogEvent prev = null;
        string otherDefault = "";
        // "*" keeps every unknown field, an entry containing '=' is prepended as-is to every
        // event's extra text, and any other entry names a field to keep, matched regardless of
        // case. For example, {"env=prod", "user"} gives "env=prod\tuser=x" for a line carrying
        // user=x.
        if (otherFields != null && otherFields.Length != 0)
        {
            parseFields = true;
            foreach (string text in otherFields)
            {
                if (text == "*")
                {
                    allFields = true;
                }
                else if (text.Contains("="))
                {
                    if (otherDefault.Length > 0)
                    {
                        otherDefault += "\t";
                    }
                    otherDefault += text;
                }
                else
                {
                    fields[text.ToLowerInvariant()] = true;
                }
            }
        }
        while (true)
        {
            cancel.ThrowIfCancellationRequested();
            // line may already hold the next event's first line, read while collecting the
            // previous event's continuation lines.
            if (line == null)
            {
                line = ReadLine(cancel);
            }
            if (line == null)
            {
                break;
            }
            if (line.Length == 0 || line[0] == '#' || line.IndexOf('\t') == -1)
            {
                line = null;
                continue;
            }
            int fieldStart = 0;
            int tabIndex = 0;
            int fieldIndex = 0;
            string le_src = null;
            TraceEventType le_type = TraceEventType.Information;
            DateTime time = LogEvent.DefaultDate;
            int le_id = 0;
            uint ticks = 0u;
            le_other.Length = 0;
            if (otherDefault.Length > 0)
            {
                le_other.Append(otherDefault);
            }
            // The text after the final tab is never parsed as a field, since the loop stops when
            // no further tab is found; it becomes the message below.
            do
            {
                tabIndex = line.IndexOf('\t', fieldStart);
                if (tabIndex == -1)
                {
                    break;
                }
                // Field length with trailing whitespace trimmed; leading whitespace is kept.
                int fieldLength = tabIndex - fieldStart;
                while (fieldLength > 0 && isWhiteSpace(line[fieldStart + fieldLength - 1]))
                {
                    fieldLength--;
                }
                if (fieldIndex++ == 0)
                {
                    string timeField = line.Substring(fieldStart, fieldLength);
                    // Fast path for a fixed layout ending in 'Z': digits are read by position,
                    // each character minus 48 giving its digit value. With seven fractional digits
                    // such as .1234567 the field is 28 characters long: 123 become milliseconds
                    // and 4567 becomes the tick value. Shorter fields get a tick value of 0.
                    if (timeField.Length > 23 && timeField[10] == 'T' && timeField[timeField.Length - 1] == 'Z')
                    {
                        DateTime dateTime = new DateTime((timeField[0] - 48) * 1000 + (timeField[1] - 48) * 100 + (timeField[2] - 48) * 10 + (timeField[3] - 48), (timeField[5] - 48) * 10 + (timeField[6] - 48), (timeField[8] - 48) * 10 + (timeField[9] - 48), (timeField[11] - 48) * 10 + (timeField[12] - 48), (timeField[14] - 48) * 10 + (timeField[15] - 48), (timeField[17] - 48) * 10 + (timeField[18] - 48), (timeField[20] - 48) * 100 + (timeField[21] - 48) * 10 + (timeField[22] - 48), DateTimeKind.Utc);
                        ticks = ((timeField.Length <= 27) ? 0u : ((uint)((timeField[23] - 48) * 1000 + (timeField[24] - 48) * 100 + (timeField[25] - 48) * 10) + (uint)(timeField[26] - 48)));
                        // Times outside the years 2000 to 2100 are ignored, so the event keeps
                        // LogEvent.DefaultDate.
                        if (dateTime.Year >= 2000 && dateTime.Year <= 2100)
                        {
                            time = dateTime;
                        }
                    }
                    else if (DateTime.TryParse(timeField, null, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var result))
                    {
                        // Other layouts go through DateTime.TryParse with the current culture,
                        // treating a time without an offset as UTC and converting any offset to
                        // UTC; they carry no tick value.
                        ticks = 0u;
                        if (result.Year >= 2000 && result.Year <= 2100)
                        {
                            time = result;
                        }
                    }
                }
                else if (fieldLength > 0)
                {
                    // Segments without '=' are ignored; the key is the text before the first '='
                    // and the value runs from after it to the trimmed end.
                    int equalsIndex = line.IndexOf('=', fieldStart, fieldLength);
                    if (equalsIndex >= 0)
                    {
                        string value = line.Substring(equalsIndex + 1, fieldStart + fieldLength - equalsIndex - 1);
                        string key = line.Substring(fieldStart, equalsIndex - fieldStart);
                        switch (key.ToLowerInvariant())
                        {
                            case "src":
                                // Interning lets events from the same source share one string
                                // instance.
                                le_src = string.Intern(value);
                                break;
                            case "type":
                                if (!s_types.TryGetValue(value, out le_type))
                                {
                                    le_type = TraceEventType.Information;
                                }
                                break;
                            case "id":
                                // On a parse failure TryParse sets le_id to 0.
                                int.TryParse(value, NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingWhite | NumberStyles.AllowLeadingSign, null, out le_id);
                                break;
                            default:
                                {
                                    // Unrecognised keys are kept only when otherFields asked for
                                    // them; a non-breaking space in the key is written as a plain
                                    // space.
                                    if (!parseFields)
                                    {
                                        break;
                                    }
                                    if (!(allFields || fields.ContainsKey(key.ToLowerInvariant())))
                                    {
                                        break;
                                    }
                                    if (le_other.Length > 0)
                                    {
                                        le_other.Append('\t');
                                    }
                                    le_other.Append((key.IndexOf('\u00a0') == -1) ? key : key.Replace("\u00a0", " "));
                                    le_other.Append('=');
                                    le_other.Append(value);
                                    break;
                                }
                        }
                    }
                }
                fieldStart = tabIndex + 1;
            }
            while (fieldStart < line.Length);
            // The last tab splits header from message; a continuation line must have a tab at the
            // same index and identical text before it.
            int lastTab = line.LastIndexOf('\t');
            sbText.Length = 0;
            sbText.Append(line, lastTab + 1, line.Length - lastTab - 1);
            sbText.AppendLine();
            string firstLine = line;
            // Whether the first line ends with a space decides how the group is closed below.
            bool firstEndsWithSpace = line.Length > 0 && line[line.Length - 1] == ' ';
            while (true)
            {
                line = ReadLine(cancel);
                if (line == null)
                {
                    break;
                }
                // Blank, comment and tab-less lines are skipped even inside a group rather than
                // ending it.
                if (line.Length == 0 || line[0] == '#' || line.IndexOf('\t') == -1)
                {
                    continue;
                }
                // A different header ends the group, and the line stays in line to start the next
                // event.
                if (line.Length <= lastTab || line[lastTab] != '\t' || string.CompareOrdinal(firstLine, 0, line, 0, lastTab) != 0)
                {
                    break;
                }
                bool endsWithSpace = line[line.Length - 1] == ' ';
                // When the first line had no trailing space, a same-header line ending in one
                // starts a new group instead of joining this one.
                if (!firstEndsWithSpace && endsWithSpace)
                {
                    break;
                }
                sbText.Append(line, lastTab + 1, line.Length - lastTab - 1);
                sbText.AppendLine();
                // When the first line had a trailing space, the first same-header line without one
                // closes the event; line is cleared because it has been consumed.
                if (firstEndsWithSpace && !endsWithSpace)
                {
                    line = null;
                    break;
                }
            }
            // Trailing whitespace, including the final line break, is removed from the joined
            // message.
            int length = sbText.Length;
            while (length > 0 && isWhiteSpace(sbText[length - 1]))
            {
                length--;
            }
            sbText.Length = length;
            ticks %= 10000u;
            // Within one TimeUtc value the tick number never goes backwards: if the previous event
            // had 4567 and this one parsed to 0 at the same time, it gets 4568.
            if (prev != null && prev.TimeUtc == time && ticks % 10000u < prev.Ticks)
            {
                ticks = prev.Ticks + 1;
            }
            LogEvent logEvent = new LogEvent(time, le_id, le_type, le_src, sbText.ToString(), (le_other.Length > 0) ? le_other.ToString() : null, ticks);
            prev = logEvent;
            yield return logEvent;
        }
    }

    /// <summary>
    /// Opens the file for reading while other writers keep it open, with a 1 MiB file buffer. The
    /// reader owns and disposes the stream, and the constructor chain sets the live-file retry from
    /// the file's last write time.
    /// </summary>
    public static LogReader CreateFromFile(string filename)
    {
        return new LogReader(new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576), true);
    }
}
