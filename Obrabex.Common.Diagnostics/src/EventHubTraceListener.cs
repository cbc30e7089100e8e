/*
 * Turns trace events into JSON envelopes for an Event Hub REST endpoint and hands their bytes to
 * the file-cache base class, which later feeds cached content back through Upload. init parses the
 * connection string and the tag and property attributes once, under a lock, and Upload, ToJson and
 * InternalWriteEvent each call it first. InternalWriteEvent builds one JSON object per event
 * through ToJson and appends it. Upload reads the cached lines back, groups those starting with
 * "{" into JSON arrays of about 700 KB, and passes each array to flush. createToken builds a
 * SharedAccessSignature string from the parsed key name and key.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using static System.FormattableString;

namespace Obrabex.Common.Diagnostics
{
    /// <summary>
    /// Allows to direct log events to Microsoft Azure Event Hub, while logging locally when internet connection is down.
    /// </summary>
    public partial class EventHubTraceListener : FileCacheTraceListener
    {
        public EventHubTraceListener()
            : this(null, null, String.Empty)
        {
        }

        public EventHubTraceListener(String fileName)
            : this(null, fileName, String.Empty)
        {
        }

        public EventHubTraceListener(String fileName, String name)
            : this(null, fileName, name)
        {
        }

        public EventHubTraceListener(TextWriter writer, String filename, String name) :
            base(writer, filename, name, ".ehCache")
        {
        }

        public String ConnectionString
        {
            get { return GetAttribute("ehConnectionString"); }
            // Writes the same attribute that init reads, but init parses it only once, so a value
            // set after init has run is never picked up.
            set { this.AssureNoInit(); this.Attributes["ehConnectionString"] = value; }
        }

        /// <summary>
        /// Also serves as the initialised flag: init assigns it last inside the lock, after every
        /// other parsed field.
        /// </summary>
        private IDictionary<String, String> _tags;
        private Uri _listener;
        private String _keyName;
        private String _key;
        private IDictionary<String, String> _properties;
        private readonly Object _lock = new Object();
        /// <summary>
        /// Used only until init replaces it with the messageFieldPrefix attribute; ToJson puts it
        /// in front of every parsed field name.
        /// </summary>
        private String _messageFieldPrefix = "_";

        private void init()
        {
            // Double-checked locking: this check skips the lock once init has run, and the repeat
            // check inside the lock stops a thread that waited on the lock from parsing again.
            if (this._tags != null)
            {
                return;
            }

            lock (this._lock)
            {
                if (this._tags != null)
                {
                    return;
                }

                var connectionString = GetAttribute("ehConnectionString");
                if (String.IsNullOrEmpty(connectionString))
                {
                    throw new InvalidOperationException("EhConnectionString attribute is not specified or is invalid. Must contain complete connection string.");
                }

                // Segments split on ';', and each splits only at its first '=', so
                // "SharedAccessKey=ab=" keeps the value "ab=". Keys are matched
                // case-insensitively. A segment without '=' throws below, and a repeated key
                // throws from ToDictionary.
                var rawInput = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Split(new[] { '=' }, 2)).ToDictionary(x => x[0], x =>
                {
                    if (x.Length != 2)
                    {
                        throw new ArgumentException("Invalid Event Hub connection string");
                    }
                    return x[1];
                }, StringComparer.OrdinalIgnoreCase);

                if (!rawInput.TryGetValue("SharedAccessKeyName", out this._keyName) || !rawInput.TryGetValue("SharedAccessKey", out this._key) || !rawInput.TryGetValue("Endpoint", out var endpoint) || !rawInput.TryGetValue("EntityPath", out var path))
                {
                    throw new ArgumentException("Invalid Event Hub connection string. Must contain SharedAccessKeyName, SharedAccessKey, EntityPath and Endpoint parameters");
                }

                this._listener = new UriBuilder(new Uri(new Uri(endpoint), path + "/messages?timeout=60&api-version=2014-01")) { Scheme = "https" }.Uri;

                // The fallback applies only when the attribute is null; an empty attribute leaves
                // an empty prefix, which ToJson handles.
                this._messageFieldPrefix = this.GetAttribute("messageFieldPrefix") ?? "_";
                // Properties and tags are expanded once, with the UTC time at init, not per event.
                this._properties = parseTags(SharedWriter.ExpandName(this.GetAttribute("ehProperties") ?? String.Empty, DateTime.UtcNow, false));
                this.CreateFileCache(500000);
                this._tags = parseTags(SharedWriter.ExpandName(this.GetAttribute("ehTags") ?? String.Empty, DateTime.UtcNow, false));
            }
        }

        /// <summary>
        /// Example: "env=prod|region:west;flag" gives env=prod, region=west and flag="". Each pair
        /// splits at its first '=' or ':', empty segments are skipped, keys are not trimmed, and a
        /// later duplicate key overwrites an earlier one.
        /// </summary>
        private IDictionary<String, String> parseTags(String t)
        {
            var dict = new Dictionary<String, String>();
            if (t != null)
            {
                foreach (var pair in t.Split('|', ';'))
                {
                    if (!String.IsNullOrEmpty(pair))
                    {
                        var tokens = pair.Split(new[] { '=', ':' }, 2);
                        if (tokens.Length == 1)
                        {
                            dict[tokens[0]] = "";
                        }
                        else
                        {
                            dict[tokens[0]] = tokens[1];
                        }
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Signs the URL-encoded resource URI, a newline and an expiry 30 minutes ahead in Unix
        /// seconds using HMAC-SHA256 keyed by the key's UTF-8 bytes. The Base64 signature is
        /// URL-encoded, but the key name is inserted unencoded.
        /// </summary>
        private static String createToken(String resourceUri, String keyName, String key)
        {
            const int TOKEN_TIMEOUT_MINUTES = 30;
            var expiry = DateTimeOffset.UtcNow.AddMinutes(TOKEN_TIMEOUT_MINUTES).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var stringToSign = WebUtility.UrlEncode(resourceUri) + "\n" + expiry;
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                var signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign)));
                return Invariant($"SharedAccessSignature sr={WebUtility.UrlEncode(resourceUri)}&sig={WebUtility.UrlEncode(signature)}&se={expiry}&skn={keyName}");
            }
        }

        protected override void Upload(Stream x)
        {
            this.init();

            // leaveOpen is true, so disposing the reader leaves the caller's stream open. Lines
            // that do not start with "{" are skipped.
            using (var reader = new StreamReader(x, Encoding.UTF8, false, 65536, true))
            {
                var ms = new MemoryStream(65536);
                var isFirst = true;
                using (var writer = new StreamWriter(ms, new UTF8Encoding(false), 4096, true))
                {
                    writer.Write("[");
                    String message;
                    while ((message = reader.ReadLine()) != null)
                    {
                        if (message.StartsWith("{", StringComparison.Ordinal))
                        {
                            if (!isFirst)
                                writer.Write(",\n");
                            else
                                isFirst = false;
                            writer.Write(message);
                        }

                        // Send in 700KB chunks
                        if (ms.Length <= 700000)
                            continue;

                        // The size check runs after every line, including skipped ones, and
                        // ms.Length counts only bytes the writer has already flushed, so a batch
                        // can pass 700000. The writer is flushed before ']' goes straight into ms;
                        // otherwise buffered text would land after the bracket. Then ms is cleared
                        // and a new array opened.
                        writer.Flush();
                        ms.WriteByte((byte)']');
                        flush(ms);
                        ms.Position = 0;
                        ms.SetLength(0);
                        writer.Write("[");
                        isFirst = true;
                    }
                }

                // Disposing the writer has flushed its remaining text into ms. The last batch is
                // sent only if it holds at least one line, so a lone "[" is dropped.
                if (!isFirst)
                {
                    ms.WriteByte((byte)']');
                    flush(ms);
                }
            }
        }

        protected override String[] GetSupportedAttributes()
        {
            // A null base list counts as empty. The HashSet removes duplicates, so the order of
            // the returned array is not fixed.
            var set = new HashSet<String>(base.GetSupportedAttributes() ?? new String[0]);
            set.UnionWith(new[]
            {
                "ehConnectionString", "ehTags", "ehProperties", "messageFieldPrefix"
            });
            return set.ToArray();
        }

        public String ToJson(DateTime dt, String source, TraceEventType eventType, Int32 id, String message, Boolean hasFields, Int32 processId, String threadId)
        {
            return this.ToJson(TimeFormatter.FormatTime(dt, 0x7, false), source, eventType, id, message, hasFields, processId, threadId);
        }

        public String ToJson(TraceEventCache cache, String source, TraceEventType eventType, Int32 id, String message, Boolean hasFields, Int32 processId, String threadId)
        {
            var timestamp = TimeFormatter.FormatTime(cache, 0x7, false);

            return this.ToJson(timestamp, source, eventType, id, message, hasFields, processId, threadId);
        }

        /// <summary>
        /// Builds the event object and then wraps it, escaped as one string, under "Body" with
        /// optional "UserProperties". The output starts with "{", which is the only kind of line
        /// Upload keeps.
        /// </summary>
        public String ToJson(String timestamp, String source, TraceEventType eventType, Int32 id, String message, Boolean hasFields, Int32 processId, String threadId)
        {
            this.init();

            var sb = new StringBuilder();


            // Copies the configured tags so per-event entries such as rid or parsed fields do not
            // leak into later events.
            var tags = new Dictionary<String, String>(this._tags);
            sb.AppendFormat("{{\"@timestamp\":\"{0:o}\"", timestamp);
            // Severity appears twice, as the enum name and as its numeric value.
            sb.AppendFormat(CultureInfo.InvariantCulture, ",\"message\":\"{0}\",\"severity\":\"{1}\",\"severityLevel\":{2},\"id\":{3},\"src\":\"{4}\"",
                            FileCacheTraceListener.JsonEscape(message, 32000), eventType, (Int32)eventType, id, JsonEscape(source, -1));

            if ((this.TraceOutputOptions & TraceOptions.ProcessId) != 0)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, ",\"pid\":{0}", processId.ToString(CultureInfo.InvariantCulture));
            }

            if ((this.TraceOutputOptions & TraceOptions.ThreadId) != 0)
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, ",\"tid\":{0}", threadId);
            }

            if (this.ExtraOptions.HasFlag(ReadableTraceOutputOptions.RequestId))
            {
                var ctx = LogicalFlow.LastOrDefault<LogicalFlowRequest>();
                if (ctx?.Name != null)
                    tags["rid"] = ctx.Name;
            }
            if (this.ExtraOptions.HasFlag(ReadableTraceOutputOptions.AppDomainId))
                tags["aid"] = AppDomain.CurrentDomain.Id.ToString("x8");
            if (this.ExtraOptions.HasFlag(ReadableTraceOutputOptions.AppDomainFriendlyName))
                tags["afn"] = AppDomain.CurrentDomain.FriendlyName;

            // Each parsed field name has spaces and non-breaking spaces turned into '_', gets the
            // prefix and is lowercased. "User Id" with prefix "_" becomes "_user_id". An empty
            // name becomes the prefix alone, or "default" if the prefix is empty. Fields never
            // replace an existing tag.
            if (hasFields)
            {
                var normalized = LogEvent.Parse(message, true, out var template);
                if (normalized.Count > 0)
                {
                    foreach (var p in normalized)
                    {
                        var k = p.Key.Replace('\u00a0', '_').Replace(' ', '_');
                        if (k == "")
                        {
                            k = _messageFieldPrefix;
                            if (String.IsNullOrEmpty(k))
                                k = "default";
                        }
                        else
                            k = _messageFieldPrefix + k;

                        var key = k.ToLowerInvariant();
                        if (!tags.ContainsKey(key))
                        {
                            tags[key] = p.Value;
                        }
                    }
                }
            }

            // These cloud and version keys are assigned unconditionally, so they override any
            // configured tag or parsed field with the same name.
            var appContext = LogicalFlow.LastOrDefault<LogicalFlowApplication>() ?? LogicalFlowApplication.Default;

            if (appContext != null)
            {
                if (appContext.RoleName != null)
                    tags["cloud.roleName"] = appContext.RoleName;
                if (appContext.RoleInstance != null)
                    tags["cloud.roleInstance"] = appContext.RoleInstance;
                if (appContext.NodeName != null)
                    tags["cloud.nodeName"] = appContext.NodeName;
                if (appContext.Version != null)
                    tags["application.ver"] = appContext.Version;
            }

            foreach (var pair in tags)
            {
                // Every tag value is written as a JSON string, and values get the same 32000
                // argument as the message.
                sb.AppendFormat(",\"{0}\":\"{1}\"", FileCacheTraceListener.JsonEscape(pair.Key, -1), FileCacheTraceListener.JsonEscape(pair.Value, 32000));
            }

            sb.Append("}\n");
            var sb1 = new StringBuilder(sb.Length + 100);
            sb1.Append("{\"Body\":\"");
            sb1.Append(JsonEscape(sb.ToString(), -1));
            sb1.Append("\"");
            // The properties were parsed at init, so every event carries the same UserProperties.
            if (this._properties.Count > 0)
            {
                sb1.Append(",\"UserProperties\":{");
                var ff = true;
                foreach (var pair in this._properties)
                {
                    if (ff)
                        ff = false;
                    else
                        sb1.Append(",");
                    sb1.AppendFormat("\"{0}\":\"{1}\"", FileCacheTraceListener.JsonEscape(pair.Key, -1), FileCacheTraceListener.JsonEscape(pair.Value, 32000));
                }
                sb1.Append("}");
            }
            sb1.Append("}\n");
            var buf = sb1.ToString();
            return buf;
        }

        protected override void InternalWriteEvent(TraceEventCache eventCache, String source, TraceEventType eventType, Int32 id, String messageOriginal)
        {
            this.init();
            // hasFields is false when no format attribute is found for the message. From here on,
            // only the normalized message is passed to ToJson, AppendEvent and the base class.
            var hasFields = TraceEventFormatAttribute.FindAssociatedAttribute(messageOriginal)?.HasFields ?? false;
            var message = NormalizeMessage(messageOriginal, hasFields);

            var buf = this.ToJson(eventCache.DateTime, source, eventType, id, message, hasFields, eventCache.ProcessId, eventCache.ThreadId);
            this.AppendEvent(eventCache.DateTime, id, message, Encoding.UTF8.GetBytes(buf));
            base.InternalWriteEvent(eventCache, source, eventType, id, message);
        }
    }
}
