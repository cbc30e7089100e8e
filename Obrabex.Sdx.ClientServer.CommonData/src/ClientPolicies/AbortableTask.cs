/*
 * Runs caller-supplied functions on one background thread under a single time budget. The budget
 * starts with the first Run call and is shared by every later call. Run hands a job over through
 * _data and the _hasData event, then waits on _jobCompleted until _completedData names its own
 * job, and rethrows any captured exception with its original stack trace. The worker waits for
 * jobs only while budget remains; once it runs out, the worker publishes a TimeoutException and
 * exits, so later Run calls throw TimeoutException. Dispose asks the worker to stop, waits for it,
 * and aborts it as a last resort before releasing both events.
 */
using System;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	public class AbortableTask<T> : IDisposable
	{
		Thread _thread;
		JobData _data;
		ExceptionDispatchInfo _exception;
		/// <summary>
		/// Tells Run which job the latest completion signal belongs to; volatile so the waiting
		/// thread sees the worker's write.
		/// </summary>
		volatile JobData _completedData;

		AutoResetEvent _hasData = new AutoResetEvent(false);
		AutoResetEvent _jobCompleted = new AutoResetEvent(false);

		TimeSpan _timeout;
		T _result;
		Stopwatch _firstStart;
		readonly string _name;
		class JobData
		{
			public bool Terminate;

			public Func<TimeSpan, T> Action;
		}

		public AbortableTask(TimeSpan timeout, string name = null)
		{
			this._timeout = timeout;
			this._name = name;
		}

		/// <summary>
		/// Each wait for a job is limited to the budget left since the first Run, so when the whole
		/// timeout has elapsed the loop ends and the last job gets a TimeoutException.
		/// </summary>
		private void threadfunc()
		{
			var t = this._timeout;
			try
			{
				while (t > TimeSpan.Zero && this._hasData.WaitOne(t))
				{
					var data = this._data;
					if (data != null)
					{
						if (data.Terminate) return;

						this._exception = null;
						try
						{
							// The action receives the budget remaining when the job was picked up,
							// not the full timeout.
							this._result = data.Action(t);
							this._completedData = data;
                            this._jobCompleted?.Set();
						}
						catch (ThreadAbortException)
						{
							this._exception = ExceptionDispatchInfo.Capture(new TimeoutException());
							this._completedData = data;
                            this._jobCompleted?.Set();
						}
						catch (Exception ex)
						{
							this._exception = ExceptionDispatchInfo.Capture(ex);
							this._completedData = data;
                            this._jobCompleted?.Set();
						}
					}

					// The Stopwatch doubles as the lock object; it is set before the thread
					// starts, so it is never null here.
					lock (this._firstStart)
					{
						t = this._timeout - this._firstStart.Elapsed;
					}
				}

				this._exception = ExceptionDispatchInfo.Capture(new TimeoutException());
				this._completedData = this._data;
			    this._jobCompleted?.Set();
            }
		    catch
			{
			}
		}

		/// <summary>
		/// An infinite timeout, or one longer than a year, skips the worker thread and runs the
		/// action inline with no timeout enforcement.
		/// </summary>
		public T Run(Func<TimeSpan, T> action)
		{
			// Infinite timeout - run on current thread
			if (this._timeout == Timeout.InfiniteTimeSpan ||
				this._timeout.TotalDays > 365) // Or more than a year (cant use 'Timeout.Infinite' here as it is in ms!)
			{
				return action(this._timeout);
			}

			// Probably not necessary, but lets confirm anyway
			if (this._timeout < TimeSpan.Zero)
				throw new TimeoutException();

			if (this._thread == null)
			{
				this._thread = new Thread(threadfunc);
				this._thread.IsBackground = true;
				this._thread.Name = this._name;
				this._firstStart = Stopwatch.StartNew();
				this._thread.Start();
			}

			if (!this._thread.IsAlive)
				throw new TimeoutException();

			// For example, a 30 s timeout with 25 s already elapsed leaves 5 s; at 29.5 s the wait
			// is raised to 1 s below.
			var t = this._timeout - this._firstStart.Elapsed;

			var job = new JobData
			{
				Action = action,
			};
			this._data = job;
			this._hasData.Set();

			// Ensure we have at least 1 second to execute the acton - and don't wait forever
			if (t < TimeSpan.FromSeconds(1)) t = TimeSpan.FromSeconds(1);
			var waited = Stopwatch.StartNew();
			// A signal can come from an earlier job that finished after its own Run had already
			// timed out, so waiting continues until the completed job is this one.
			do
			{
				var remaining = t - waited.Elapsed;
				if (remaining < TimeSpan.Zero || !this._jobCompleted.WaitOne(remaining))
					throw new TimeoutException();
			}
			while (this._completedData != job);

			// Check for errors 
			if (this._exception != null)
				this._exception.Throw();

			// Success!
			return this._result;
		}

		/// <summary>
		/// Exceptions are swallowed, so Dispose can run more than once and never throws.
		/// </summary>
		public void Dispose()
		{
			try
			{
				if (this._thread != null && this._thread.IsAlive)
				{
					// Stop the thread...
					this._data = new JobData { Terminate = true };
					this._hasData.Set();

					var t = this._timeout;
					if (this._firstStart != null)
						t = this._timeout - this._firstStart.Elapsed;

					// Ensure we have at least 1 second to allow to terminate - and don't wait forever
					if (t < TimeSpan.FromSeconds(1)) t = TimeSpan.FromSeconds(1);
					if (!this._thread.Join(t))
					{
						Trace.TraceInformation($"AbortableTask. Aborting task thread '{this._name}' as timeout {this._timeout} has expired.");
						this._thread.Abort();
						this._thread.Join(TimeSpan.FromSeconds(10));
					}

					this._thread = null;
				}

				this._thread = null;

				if (this._hasData != null)
					this._hasData.Dispose();
				this._hasData = null;

				if (this._jobCompleted != null)
					this._jobCompleted.Dispose();
				this._jobCompleted = null;
			}
			catch
			{
			}
		}

	}
}
