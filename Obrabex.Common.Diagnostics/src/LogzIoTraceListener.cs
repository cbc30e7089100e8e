/*
 * Turns trace events into one-line JSON objects, caches them through the base file cache, and
 * sends cached streams gzipped either to an HTTP listener named by the logzListener attribute or
 * to a callback set with SetUploadCallback. InternalWriteEvent builds each line with ToJson and
 * passes its UTF-8 bytes to AppendEvent. Every entry point first calls init, which reads the
 * listener URL, the static tags and the field prefix from attributes once.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Obrabex.Common.Diagnostics
{
	public class LogzIoTraceListener : FileCacheTraceListener
	{
		public LogzIoTraceListener()
			: this(null)
		{
		}

		public LogzIoTraceListener(string fileName)
			: this(null, fileName, string.Empty)
		{
		}

		public LogzIoTraceListener(string fileName, string name)
			: this(null, fileName, name)
		{
		}

		private readonly object _lock = new object();

		private IDictionary<string, string> _tags = null;

		public string ListenerAddress
		{
			get { return GetAttribute("logzListener"); }
			set
			{
				AssureNoInit();
				Attributes["logzListener"] = value;
			}
		}

		private System.Uri _listener = null;
		private System.Action<Stream> _overrideUpload = null;

		string _messageFieldPrefix = "_";

		public LogzIoTraceListener(TextWriter writer, string filename, string name)
			: base(writer, filename, name, ".liCache")
		{
		}

		/// <summary>
		/// Double-checked lazy setup. _tags is assigned last, so a thread that sees it non-null
		/// without taking the lock finds the URL, prefix and file cache already in place.
		/// </summary>
		private void init()
		{
			if (_tags != null)
				return;
			lock (_lock)
			{
				if (_tags != null)
					return;
				string lstr = GetAttribute("logzListener");
				// A valid absolute URL is required only when no upload callback was set before the
				// first init.
				if (_overrideUpload == null && !System.Uri.TryCreate(lstr, System.UriKind.Absolute, out _listener))
				{
					throw new System.InvalidOperationException("logzListener attribute is not specified or is invalid. Must contain complete Logz.IO listener URL with token.");
				}

				string[] tagsarr = SharedWriter.ExpandName(GetAttribute("logzTags") ?? string.Empty, System.DateTime.UtcNow, false, null).Split(new[] { '|', ';' });
				Dictionary<string, string> tags = new Dictionary<string, string>();

				_messageFieldPrefix = GetAttribute("messageFieldPrefix") ?? "_";

				foreach (string s in tagsarr)
				{
					if (string.IsNullOrEmpty(s))
						continue;

					// Each entry splits at its first '=' or ':', so "env=prod;team:ops|flag" gives
					// env→prod, team→ops and flag→"". A repeated key keeps its last value.
					string[] val = s.Split(new[] { '=', ':' }, 2);
					if (val.Length == 1)
						tags[val[0]] = "";
					else
						tags[val[0]] = val[1];
				}

				CreateFileCache();
				_tags = tags;
			}
		}

		/// <summary>
		/// A callback set before the first event also skips the URL check in init.
		/// </summary>
		public void SetUploadCallback(System.Action<Stream> overrideUpload)
		{
			_overrideUpload = overrideUpload;
		}

		private static readonly System.Net.Http.HttpClient s_http = new System.Net.Http.HttpClient();

		/// <summary>
		/// Posts a cache file (one JSON event a line), gzipped, to the listener URL, or hands it to
		/// the upload callback when one is set. A 4xx answer will not pass on a retry.
		/// </summary>
		protected override void Upload(Stream x)
		{
			init();
			if (_overrideUpload != null)
			{
				_overrideUpload(x);
				return;
			}

			// leaveOpen keeps body usable after the GZipStream is disposed, and that disposal
			// writes the final gzip block. So body is complete only after the using ends.
			MemoryStream body = new MemoryStream();
			using (GZipStream gz = new GZipStream(body, CompressionLevel.Optimal, true))
				x.CopyTo(gz);

			using (var content = new System.Net.Http.ByteArrayContent(body.GetBuffer(), 0, (int)body.Length))
			{
				content.Headers.ContentEncoding.Add("gzip");
				using (var response = s_http.PostAsync(_listener, content).GetAwaiter().GetResult())
				{
					if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
						throw new FatalUploadException("Logz.io listener refused the events: " + response.StatusCode, null);
					// Any other failure status throws HttpRequestException here, not the fatal
					// exception above.
					response.EnsureSuccessStatusCode();
				}
			}
		}

		protected override string[] GetSupportedAttributes()
		{
			HashSet<string> hs = new HashSet<string>(base.GetSupportedAttributes() ?? System.Array.Empty<string>());
			hs.UnionWith(new[] { "logzListener", "logzTags", "messageFieldPrefix" });
			return hs.ToArray();
		}

		public string ToJson(System.DateTime dt, string source, System.Diagnostics.TraceEventType eventType, int id, string message, bool hasFields, int processId, string threadId)
		{
			string stime = TimeFormatter.FormatTime(dt, 7, false);
			return ToJson(stime, source, eventType, id, message, hasFields, processId, threadId);
		}

		public string ToJson(System.Diagnostics.TraceEventCache cache, string source, System.Diagnostics.TraceEventType eventType, int id, string message, bool hasFields, int processId, string threadId)
		{
			string stime = TimeFormatter.FormatTime(cache, 7, false);
			return ToJson(stime, source, eventType, id, message, hasFields, processId, threadId);
		}

		/// <summary>
		/// Tags are copied for each call, so per-event keys never reach the shared _tags. Every tag
		/// becomes a string property after the fixed fields.
		/// </summary>
		public string ToJson(string timestamp, string source, System.Diagnostics.TraceEventType eventType, int id, string message, bool hasFields, int processId, string threadId)
		{
			init();
			StringBuilder sb = new StringBuilder();
			Dictionary<string, string> tags = new Dictionary<string, string>(_tags);

			sb.AppendFormat("{{\"@timestamp\":\"{0:o}\"", timestamp);

			sb.AppendFormat(CultureInfo.InvariantCulture, ",\"message\":\"{0}\",\"severity\":\"{1}\",\"severityLevel\":{2},\"id\":{3},\"src\":\"{4}\""
							, JsonEscape(message, 32000)
							, eventType, (int)eventType
							, id
							, JsonEscape(source, -1)
							);

			if ((TraceOutputOptions & TraceOptions.ProcessId) != 0)
				sb.AppendFormat(CultureInfo.InvariantCulture, ",\"pid\":{0}", processId.ToString(CultureInfo.InvariantCulture));
			if ((TraceOutputOptions & TraceOptions.ThreadId) != 0)
				sb.AppendFormat(CultureInfo.InvariantCulture, ",\"tid\":{0}", threadId);

			// rid, aid and afn are added before the message fields, so no field can replace them.
			if (ExtraOptions.HasFlag(ReadableTraceOutputOptions.RequestId))
			{
				LogicalFlowRequest request = LogicalFlow.LastOrDefault<LogicalFlowRequest>();
				if (request?.Name != null)
				{
					tags["rid"] = request.Name;
				}
			}
			if (ExtraOptions.HasFlag(ReadableTraceOutputOptions.AppDomainId))
			{
				tags["aid"] = System.AppDomain.CurrentDomain.Id.ToString("x8");
			}
			if (ExtraOptions.HasFlag(ReadableTraceOutputOptions.AppDomainFriendlyName))
			{
				tags["afn"] = System.AppDomain.CurrentDomain.FriendlyName;
			}


			if (hasFields)
			{
				// Field keys have spaces and non-breaking spaces turned into '_', then get the
				// prefix and are lowercased. With "_" as prefix, "User Name" becomes "_user_name".
				// An empty key becomes the prefix alone, or "default" if the prefix is empty. A
				// tag already present wins over a field with the same key.
				LogFields fields = LogEvent.Parse(message, true, out string strippedMessage);

				if (fields.Count > 0)
				{
					foreach (var x in fields)
					{
						string key = x.Key.Replace("\u00A0", "_").Replace(" ", "_");
						if (key == "")
						{
							key = _messageFieldPrefix;
							if (string.IsNullOrEmpty(key))
								key = "default";
						}
						else
						{
							key = _messageFieldPrefix + key;
						}
						string kk = key.ToLowerInvariant();
						if (!tags.ContainsKey(kk))
							tags[kk] = x.Value;
					}
				}
			}

			// These application values are set last, so they overwrite any tag or field with the
			// same key.
			LogicalFlowApplication app = LogicalFlow.LastOrDefault<LogicalFlowApplication>() ?? LogicalFlowApplication.Default;
			if (app != null)
			{
				if (app.RoleName != null)
					tags["cloud.roleName"] = app.RoleName;
				if (app.RoleInstance != null)
					tags["cloud.roleInstance"] = app.RoleInstance;
				if (app.NodeName != null)
					tags["cloud.nodeName"] = app.NodeName;
				if (app.Version != null)
					tags["application.ver"] = app.Version;
			}

			foreach (KeyValuePair<string, string> x in tags)
			{
				sb.AppendFormat(",\"{0}\":\"{1}\"", JsonEscape(x.Key, -1), JsonEscape(x.Value, 32000));
			}

			sb.Append("}\n");

			return sb.ToString();
		}

		protected override void InternalWriteEvent(
				TraceEventCache eventCache, string source, TraceEventType eventType, int id, string messageOriginal)
		{
			init();

			TraceEventFormatAttribute fieldsAttr = TraceEventFormatAttribute.FindAssociatedAttribute(messageOriginal);
			bool hasFields = fieldsAttr?.HasFields ?? false;

			string message = NormalizeMessage(messageOriginal, hasFields);
			// Uses the DateTime overload, so the sub-millisecond digits come from the event time's
			// own ticks, not from TimeFormatter's per-cache counter.
			string js = ToJson(eventCache.DateTime, source, eventType, id, message, hasFields, eventCache.ProcessId, eventCache.ThreadId);
			AppendEvent(eventCache.DateTime, id, message, Encoding.UTF8.GetBytes(js));

			base.InternalWriteEvent(eventCache, source, eventType, id, message);
		}
	}
}
