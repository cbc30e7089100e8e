/*
 * Carries one progress report: the container and stream concerned, the operation and its state,
 * and the byte counts read and written.
 */
namespace Obrabex.Sdx.Container
{
	public class ProgressInfo
	{
		public IContainer Container;
		public ContainerOperation Operation;
		public ContainerOperationState State;
		public IStreamInfo StreamInfo;
		public long BytesRead;
		public long BytesWritten;
	}
}
