/*
 * Declares a cancel check that receives a count of bytes read.
 */
namespace Obrabex.Sdx.Container
{
	public interface IEnvelopeProgressUpdate
	{
		bool ShouldCancel(long bytesRead);
	}
}
