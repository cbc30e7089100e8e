using System;

namespace Obrabex.Sdx.Container
{
    /// <summary>
    /// Status of the operation.
    /// </summary>
    public interface ICancelTrigger
    {
        /// <summary>
        /// The operation is in progress. If some one in another thread has called <see cref="Cancel"/> 
        /// then <see cref="OperationCanceledException"/> exception is thrown.
        /// </summary>
        /// <exception cref="OperationCanceledException">Operation was canceled by another thread.</exception>
        void ThrowIfCancelled();

        /// <summary>
        /// Sets the canceled indication.
        /// </summary>
        void Cancel();
    }
}
