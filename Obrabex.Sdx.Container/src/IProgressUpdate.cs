/*
 * Declares a cancel check that receives a ProgressInfo.
 */
namespace Obrabex.Sdx.Container
{
	public interface IProgressUpdate
	{
		bool ShouldCancel(ProgressInfo progressInfo);
	}
}
