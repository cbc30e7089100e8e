/*
 * Turns a caller's progress handler into the cancel poll that IProgressUpdate expects: each report
 * runs a predicate, and only a true result asks the operation to stop. The constructors build that
 * predicate from an IProgress reporter plus a token, or from a token alone.
 */
using System;
using System.Threading;

namespace Obrabex.Sdx.Container
{
	public class ContainerProgressUpdate : IProgressUpdate
	{
		// The predicate invokes the creator's handler, and returns true if the operation should be cancelled
		private readonly Predicate<ProgressInfo> _progress;

		public ContainerProgressUpdate(Predicate<ProgressInfo> progress)
		{
			_progress = progress;
		}

		/// <summary>
		/// Reporting happens before the token is checked. A null reporter is skipped and only the
		/// token decides.
		/// </summary>
		public ContainerProgressUpdate(IProgress<ProgressInfo> progress, CancellationToken cancel = new CancellationToken()) :
			this(pi => {progress?.Report(pi); return cancel.IsCancellationRequested; })
		{
		}

		public ContainerProgressUpdate(CancellationToken cancel) : this(pi => cancel.IsCancellationRequested)
		{
		}

		public bool ShouldCancel(ProgressInfo progressInfo)
		{
			// Comparing with true makes a missing predicate mean "keep going".
			return _progress?.Invoke(progressInfo) == true;
		}
	}
}
