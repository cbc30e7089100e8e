/*
 * Adapts two optional delegates to IInfoProvider, so callers can supply stream opening and
 * directory-entry updates as lambdas. With a null delegate, Open returns null and
 * UpdateDirectoryEntry does nothing. Because the interface members are implemented explicitly, the
 * public properties and the interface methods can share the same names.
 */
using System;
using System.IO;

namespace Obrabex.Sdx.Container
{
	public class ContainerInfoProvider : IInfoProvider
	{
		public Func<INode, IStreamInfo, object, Stream> Open { get; set; }

		public Action<INode, IStreamInfo, object> UpdateDirectoryEntry { get; set; }

		public ContainerInfoProvider(Func<INode, IStreamInfo, object, Stream> getStream = null, Action<INode, IStreamInfo, object> update = null)
		{
			Open = getStream;
			UpdateDirectoryEntry = update;
		}

		void IInfoProvider.UpdateDirectoryEntry(INode node, IStreamInfo streamInfo, object sourceHint)
		{
			UpdateDirectoryEntry?.Invoke(node, streamInfo, sourceHint);
		}

		Stream IInfoProvider.Open(INode node, IStreamInfo streamInfo, object sourceHint)
		{
			return Open?.Invoke(node, streamInfo, sourceHint);
		}
	}
}
