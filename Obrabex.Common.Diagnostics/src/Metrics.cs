/*
 * Holds a metric identity, the decoded form of a metrics report, and a forwarder. The forwarder
 * keeps running values keyed by instance and URI and sends them all as one binary report over an
 * outbound named pipe. Connect opens the pipe and may start a timer that calls ForwardNow each
 * period; Increment and Set record values only after Connect has succeeded. ForwardNow writes the
 * report, and Parse reads the same layout back into a MetricSnapshot. Sending never clears values;
 * only Reset does.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Obrabex.Common.Diagnostics
{
	public abstract class Metric
	{
		protected Metric(string uri)
		{
			this.Uri = uri;
		}

		public string Uri { get; }

		/// <summary>
		/// Two metrics are equal when their Uri strings match, whatever their concrete types;
		/// GetHashCode uses the same string.
		/// </summary>
		public override bool Equals(object obj)
		{
			if (ReferenceEquals(this, obj))
			{
				return true;
			}

			if ((obj as Metric)?.Uri == this.Uri)
			{
				return true;
			}

			return false;
		}

		public override int GetHashCode()
		{
			return this.Uri.GetHashCode();
		}

		public override string ToString()
		{
			return this.Uri;
		}
	}

	public class MetricMeasurement
	{
		public string Instance;
		public string Uri;
		public long ElapsedMs;
		public long Value;

		public override string ToString()
		{
			return string.Format("{0}:{1}={2}", this.Instance, this.Uri, this.Value);
		}
	}

	public class MetricSnapshot
	{
		public string Source;
		public string MachineName;
		public string ProcessName;
		public int ProcessId;
		public DateTime ReportTime = DateTime.UtcNow;
		public Guid CorrellationId;
		public DateTime StartedAt;

		public List<MetricMeasurement> Measurements = new List<MetricMeasurement>();

		public override string ToString()
		{
			return string.Format("Metrics({0},{1})", this.Source, this.ReportTime);
		}
	}

	public class MetricForwarderRemote : IMetricForwarder, IDisposable
	{
		private readonly string _name;
		private readonly object _lock = new object();
		/// <summary>
		/// Keyed by instance + '\t' + uri. It stays null until Connect succeeds, so Increment and
		/// Set drop values until then.
		/// </summary>
		private Dictionary<string, MetricV> _values;
		private NamedPipeClientStream _namedPipe;
		private Timer _timer;
		private TimeSpan _period;

		private readonly Guid _correllationId;
		private readonly DateTime _startedAt;
		
		private readonly string _processName;
		private readonly int _processId;

		private readonly Stopwatch _sinceStart = Stopwatch.StartNew();

		private struct MetricV
		{
			public long Value;
			public long ElapsedMs;
		}

		const long Magic = 858718209L;

		public MetricForwarderRemote(string name)
		{
			this._name = name ?? throw new ArgumentNullException("name");
			this._correllationId = Guid.NewGuid();
			this._startedAt = DateTime.UtcNow;
			using (Process p = Process.GetCurrentProcess())
			{
				this._processName = p.ProcessName;
				this._processId = p.Id;
			}
		}

		/// <summary>
		/// Reads, in order: magic, then source, machine and process names as length-prefixed
		/// strings, process id, 16-byte correlation id, start and report times as UTC file times, a
		/// record count from 0 to 10000, and each record's name, elapsed ms and value. A name
		/// splits at its first tab, so only the instance part must be free of tabs.
		/// </summary>
		public static MetricSnapshot Parse(Stream stream)
		{
			MetricSnapshot ms = new MetricSnapshot();

			BinaryReader reader = new BinaryReader(stream);
			if (reader.ReadInt64() != Magic)
				throw new FormatException("Unknown version");
			ms.Source = reader.ReadString();
			ms.MachineName = reader.ReadString();
			ms.ProcessName = reader.ReadString();
			ms.ProcessId = reader.ReadInt32();
			ms.CorrellationId = new Guid(reader.ReadBytes(16));
			ms.StartedAt = DateTime.FromFileTimeUtc(reader.ReadInt64());
			ms.ReportTime = DateTime.FromFileTimeUtc(reader.ReadInt64());
			int len = reader.ReadInt32();
			if (len < 0 || len > 10000)
				throw new FormatException("Number of records is out of range");

			for (int i = 0; i < len; i++)
			{
				string recName = reader.ReadString();
				long elapsedMs = reader.ReadInt64();
				long recValue = reader.ReadInt64();
				int sep = recName.IndexOf('\t');
				if (sep < 0)
					throw new FormatException("Incorrect record name");

				ms.Measurements.Add(new MetricMeasurement { Instance = recName.Substring(0, sep), Uri = recName.Substring(sep + 1), Value = recValue, ElapsedMs = elapsedMs });
			}

			return ms;
		}

		/// <summary>
		/// Only the first successful call opens the pipe. A null destination, or a pipe that is
		/// already open, only updates the stored period.
		/// </summary>
		public void Connect(Uri destination, TimeSpan period, TimeSpan timeout)
		{
			this._period = period;
			if (destination != null && _namedPipe == null)
			{
				lock (_lock)
				{
					if (destination.Scheme != "pipe")
						throw new NotSupportedException("Only pipe:// scheme is currently supported");

					if (_namedPipe == null)
					{
						// An empty host means the local machine; the pipe name is the unescaped
						// URI path.
						string host = destination.Host;
						if (string.IsNullOrEmpty(host))
							host = ".";
						_namedPipe = new NamedPipeClientStream(host, destination.GetComponents(UriComponents.Path, UriFormat.Unescaped), PipeDirection.Out, PipeOptions.None);
						try
						{
							if (timeout <= TimeSpan.Zero)
								_namedPipe.Connect();
							else
								_namedPipe.Connect((int)timeout.TotalMilliseconds);
						}
						catch
						{
							// On failure the pipe is disposed and the field reset, so Connect can
							// be tried again.
							_namedPipe.Dispose();
							_namedPipe = null;
							throw;
						}

						// The timer interval is at least one second, while _period keeps the given
						// value. A negative period starts no timer, so sends happen only through
						// explicit ForwardNow calls.
						if (period <= TimeSpan.FromSeconds(1))
							period = TimeSpan.FromSeconds(1);
						if (_period >= TimeSpan.Zero)
							this._timer = new Timer((o) =>
								{
									// Errors are swallowed so that one failed write does not stop
									// later ticks.
									try
									{
										this.ForwardNow();
									}
									catch
									{
									}
								}, null, period, period);
						this._values = new Dictionary<string, MetricV>();
					}
				}
			}
		}

		/// <summary>
		/// Needs a successful Connect, since it uses _values and the pipe. CollectExtra runs before
		/// the values are read, so values its handlers set are included in this report.
		/// </summary>
		public void ForwardNow()
		{
			var mm = new MemoryStream();
			var wr = new BinaryWriter(mm);
			wr.Write(Magic);
			wr.Write(this._name);
			wr.Write(Environment.MachineName);
			wr.Write(this._processName);
			wr.Write(this._processId);
			wr.Write(this._correllationId.ToByteArray());
			wr.Write(this._startedAt.ToFileTimeUtc());
			wr.Write(DateTime.UtcNow.ToFileTimeUtc());

			EventArgs ea = new EventArgs();
			CollectExtra?.Invoke(this, ea);

			lock (_lock)
			{
				wr.Write(_values.Count);
				foreach (var x in _values)
				{
					wr.Write(x.Key);
					wr.Write(x.Value.ElapsedMs);
					wr.Write(x.Value.Value);
				}
			}
			wr.Flush();
			_namedPipe.Write(mm.GetBuffer(), 0, (int)mm.Length);
			_namedPipe.Flush();
		}

		public event EventHandler<EventArgs> CollectExtra;

		/// <summary>
		/// Adds to any existing value: Increment("a","x",3) then Increment("a","x",2) leaves 5.
		/// ElapsedMs is the time since construction at the latest change.
		/// </summary>
		public void Increment(string instance, string uri, long by)
		{
			if (_values != null)
			{
				lock (_lock)
				{
					string name = instance + "\t" + uri;
					MetricV mv;
					if (_values.TryGetValue(name, out mv))
					{
						_values[name] = new MetricV { Value = by + mv.Value, ElapsedMs = _sinceStart.ElapsedMilliseconds };
					}
					else
					{
						_values[name] = new MetricV { Value = by, ElapsedMs = _sinceStart.ElapsedMilliseconds };
					}
				}
			}
		}

		public event EventHandler<EventArgs> BeforeSend;

		public void Set(string instance, string uri, long value)
		{
			if (_values != null)
			{
				lock (_lock)
				{
					string name = instance + "\t" + uri;
					_values[name] = new MetricV { Value = value, ElapsedMs = _sinceStart.ElapsedMilliseconds };
				}
			}
		}

		public void Flush()
		{
			Timer t = _timer;
			if (t != null)
			{
				try
				{
					// Fires the timer at once and keeps the same clamped period. It does not wait
					// for the send and does nothing when no timer exists.
					t.Change(TimeSpan.Zero, _period <= TimeSpan.FromSeconds(1) ? TimeSpan.FromSeconds(1) : _period);
				}
				catch
				{

				}
			}
		}

		public void Reset()
		{
			lock (_lock)
			{
				_values?.Clear();
			}
		}

		public virtual void Dispose()
		{
			if (_namedPipe != null)
			{
				_namedPipe.Dispose();
				_namedPipe = null;
			}

			BeforeSend = null;

			if (_timer != null)
			{
				try
				{
					_timer.Dispose();
					_timer = null;
				}
				catch
				{
					;
				}
			}
		}
	}
}
