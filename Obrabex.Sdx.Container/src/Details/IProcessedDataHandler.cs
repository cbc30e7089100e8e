/*
 * Declares a handler that is given a stream, a byte limit and a cancel trigger.
 */
using System.IO;

namespace Obrabex.Sdx.Container.Details
{
	internal interface IProcessedDataHandler
	{
		void Process(Stream stream, long maxBytes, ICancelTrigger cancel);
	}
}
