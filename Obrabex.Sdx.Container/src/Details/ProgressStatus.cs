/*
 * Tracks one container operation for progress reporting and cancellation. ProgressStatus keeps a
 * single ProgressInfo and reports it to the container's IProgressUpdate: Begin on creation,
 * InProgress with running byte totals, and End on Dispose. A listener that answers ShouldCancel
 * with true only sets a flag, which the worker sees when it calls ThrowIfCancelled.
 * ProgressStreamWrapper wraps a stream and feeds every byte read or written into a ProgressStatus.
 */
using System;
using System.IO;
using Obrabex.Sdx.Container.Streams;

namespace Obrabex.Sdx.Container.Details
{
    /// <summary>
    /// Progress notification status.
    /// </summary>
    internal class ProgressStatus : IDisposable, ICancelTrigger
    {
        private readonly IProgressUpdate _progress;
        /// <summary>
        /// One instance is reused for every report, so BytesRead and BytesWritten are running
        /// totals for the whole operation.
        /// </summary>
        private ProgressInfo pi = new ProgressInfo();

        /// <summary>
        /// Set by Cancel; work stops only when some code calls ThrowIfCancelled.
        /// </summary>
        private bool _cancel;

        private bool _disposed;

        /// <summary>
        /// Begin updating status.
        /// </summary>
        /// <param name="container">Container.</param>
        /// <param name="operation">Container operation.</param>
        public ProgressStatus(IContainer container, ContainerOperation operation)
        {
            pi.Container = container;
            pi.Operation = operation;
            pi.State = ContainerOperationState.Begin;
            // Null when no listener is set. Reports are then skipped, and cancellation can come
            // only from a direct Cancel call.
            _progress = container.ProgressUpdate;
            this.updateProgress();
        }

        /// <summary>
        /// Begin updating status.
        /// </summary>
        /// <param name="container">Container.</param>
        /// <param name="operation">Container operation.</param>
        /// <param name="si">Stream being processed.</param>
        public ProgressStatus(
            Container container, ContainerOperation operation, IStreamInfo si) :
            this((IContainer)container, operation)
        {
            pi.StreamInfo = si;
            // The chained constructor has already reported Begin without a stream; this reports
            // Begin again with the stream attached.
            this.updateProgress();
        }

        internal void ReadBytes(int n)
        {
            pi.BytesRead += n;
            pi.State = ContainerOperationState.InProgress;
            this.updateProgress();
        }

        internal void WriteBytes(int count)
        {
            pi.BytesWritten += count;
            pi.State = ContainerOperationState.InProgress;
            this.updateProgress();
        }

        private void updateProgress()
        {
            // Once a listener asks to cancel, the flag stays set, and later reports still reach
            // the listener.
            if (_progress != null && _progress.ShouldCancel(pi))
            {
                Cancel();
            }
        }

        public void ThrowIfCancelled()
        {
            if (_cancel)
            {
                throw new OperationCanceledException();
            }
        }

        public void Cancel()
        {
            _cancel = true;
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="ProgressStatus"/> class. Destructor for this class.
        /// </summary>
        ~ProgressStatus()
        {
            Dispose(false);
        }

        /// <summary>
        /// Release all resources used by this object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void throwIfDisposed()
        {
            if (_disposed)
            {
                throw new ObjectDisposedException(GetType().ToString());
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls report End only once.
            if (_disposed)
                return;

            // Only an explicit Dispose reports End; the finalizer path does not call the listener.
            if (disposing)
            {
                // Dispose managed resources
                pi.State = ContainerOperationState.End;
                updateProgress();
            }

            _disposed = true;
        }
    }

    internal class ProgressStreamWrapper : StreamWrapper
    {
        private ProgressStatus _status;

        public ProgressStreamWrapper(Stream parent, bool leaveOpen, ProgressStatus status) : 
            base(parent, leaveOpen)
        {
            _status = status;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int result = _parentStream.Read(buffer, offset, count);

            // Only bytes actually read are counted, so end of stream (0) reports nothing.
            if (result > 0)
            {
                _status.ReadBytes(result);
            }

            return result;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _parentStream.Write(buffer, offset, count);
            // Counted after the parent write returns, so a write that throws is not counted.
            _status.WriteBytes(count);
        }

        public override int ReadByte()
        {
            int ret = base.ReadByte();
            if (ret != -1)
            {
                _status.ReadBytes(1);
            }

            return ret;
        }

        public override void WriteByte(byte data)
        {
            base.WriteByte(data);
            _status.WriteBytes(1);
        }
    }
}
