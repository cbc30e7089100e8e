/*
 * Defines the container contract. Callers plug in providers for stream info, progress, keys,
 * extensions and environment, and set header fields and algorithms. They then call Read, Write or
 * UpdateExisting against container streams. Nodes are reached through Root, or by id through Find.
 * IsModified, Clear and UndoChanges expose the change state, and two methods return directory
 * hashes.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;

namespace Obrabex.Sdx.Container
{
	[SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
	public interface IContainer
	{
		IInfoProvider InfoProvider { get; set; }
		IProgressUpdate ProgressUpdate { get; set; }
		IKeyRetrieval KeyRetrieval { get; set; }
		IExtensionHandler ExtensionHandler { get; set; }
		IEnvironmentProvider EnvironmentProvider { get; set; }

        /// <summary>
        /// EnvelopeData has only a getter, so callers cannot assign it through this interface.
        /// </summary>
        byte[] EnvelopeData { get; }
		SDXParameters SDXParameters { get; set; }
		string MediaLabel { get; set; }
		byte[] CustomData { get; set; }
        byte[] TransactionExtra { get; set; }

		bool IgnoreCase { get; set; }
		bool SecureNodeNames { get; set; }
		AlgorithmId DefaultContentsAlgorithm { get; set; }
		AlgorithmId HeaderProtectionAlgorithm { get; set; }

		byte[] PacketData { get; set; }

		int NodeCount { get; }

		bool IsModified { get; }
		[SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "bool")]
		void AddExtension(short extensionType, byte[] extensionData, ExtensionFlags flags, CompressionAlgorithmId compression);
        INode Find(uint nodeId);
        IDirectoryNode Root { get; }
		void UpdateExisting(Stream containerStream);
		void Write(Stream containerStream, Stream outputStream, ContainerWriteOptions writeOptions);
		/// <summary>
		/// Options default to ContainerReadOptions.None, so passing only the input stream is
		/// enough.
		/// </summary>
		void Read(Stream input, ContainerReadOptions options = ContainerReadOptions.None);
		void Clear();
		void UndoChanges();

		byte[] CalculateDirectoryHash(HashAlgorithmId hashAlgorithmId);
		byte[] GetDirectoryHash(bool calculateFileHashes, Stream containerStream);
	}
}
