/*
 * Counts files, folders and total uncompressed size for a container, formats the size for display,
 * and round-trips the counts as compact UTF-8 XML. Load and ToArray use the same XmlSerializer
 * shape, and Load turns any failure into an empty summary.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	[Serializable]
	public class SDXProjectSummary
	{
		public long FileCount;

		public long FolderCount;

		public long TotalSize;

		public bool HasContents => FileCount > 0 || FolderCount > 0;

		/// <summary>
		/// Null or unreadable data returns an all-zero summary rather than throwing, so callers see
		/// HasContents false.
		/// </summary>
		public static SDXProjectSummary Load(byte[] data)
		{
			MemoryStream stream = null;

			var serializer = new XmlSerializer(typeof (SDXProjectSummary));

			try
			{
				stream = new MemoryStream(data, false);
				return (SDXProjectSummary) serializer.Deserialize(stream);
			}
			catch (Exception)
			{
				// An anything exception is irrelevant
				return new SDXProjectSummary();
			}
			finally
			{
				if (stream != null)
				{
					stream.Close();
				}
			}
		}

		public override string ToString()
		{
			return string.Format("{0} in {1} file(s)", GetFormattedByteSize(TotalSize), FileCount);
		}

		static string GetFormattedByteSize(long size)
		{
			return FormatSize(size);
		}

		/// <summary>
		/// Divides by 1024 per step and stops at GB; for example 1023 gives 1023 bytes and 1536
		/// gives 1.5KB, with the decimal mark taken from the current culture.
		/// </summary>
		public static string FormatSize(long fileSize)
		{
			const int multiplier = 1024;

			if (fileSize < multiplier)
			{
				return fileSize + " bytes";
			}

			double floatSize = (double) fileSize / multiplier;

			if (floatSize < multiplier)
			{
				return floatSize.ToString("N1") + "KB";
			}

			floatSize = floatSize / multiplier;

			if (floatSize < multiplier)
			{
				return floatSize.ToString("N1") + "MB";
			}

			floatSize = floatSize / multiplier;

			return floatSize.ToString("N1") + "GB";
		}

		/// <summary>
		/// Unindented, with newlines entitized and no byte order mark, so ToArray output stays on a
		/// single compact line.
		/// </summary>
		static XmlWriterSettings s_settings = new XmlWriterSettings
		{
			Indent = false, NewLineOnAttributes = false, NewLineHandling = NewLineHandling.Entitize,
			Encoding = new UTF8Encoding(false)
		};

		public byte[] ToArray()
		{
			var serializer = new XmlSerializer(typeof (SDXProjectSummary));

			using (var ms = new MemoryStream())
			{
				using (XmlWriter xmlWriter = XmlWriter.Create(ms, s_settings))
				{
					serializer.Serialize(xmlWriter, this);
				}

				return ms.ToArray();
			}
		}

		public static SDXProjectSummary FromContainer(IContainer container, int maxNodes = 1048576)
		{
			if (container == null) {
				throw new ArgumentNullException(nameof(container));
			}

			var result = new SDXProjectSummary();
			// Stops after maxNodes entries, so a larger container yields counts for only the first
			// ones; any node that is not a file counts as a folder, and a file without a known
			// uncompressed length adds zero.
			foreach (var node in container.Root.EntriesRecursive.Take(maxNodes))
			{
				var file = node.ToFile();
				if (file != null)
				{
					result.FileCount++;
					result.TotalSize += file.LengthUncompressed ?? 0;
				}
				else
				{
					result.FolderCount++;
				}
			}
			return result;
		}
	}
}
