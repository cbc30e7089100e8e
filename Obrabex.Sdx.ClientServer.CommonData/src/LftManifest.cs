/*
 * Holds the metadata of a container medium (identifiers, label, directory hash) plus a flat list
 * of entries, and moves it between XHTML text and a container tree. CreateFromContainer walks the
 * container depth-first from the root and lists each entry after its parent, with a sanitized,
 * length-limited Path that is unique within its folder. ToContainer replays the entry list in
 * order and looks each parent up among the folders it has already created, so entries must keep
 * that parent-first order. ToXhtml and LoadXhtml round-trip through XmlSerializer, with the XHTML
 * carrying the values as data- attributes on elements tagged by data-lft-type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using Obrabex.Sdx.Container;
using HtmlAgilityPack;

namespace Obrabex.Sdx.ClientServer.CommonData
{
	[XmlRoot("manifest", Namespace="")]
	public class LftManifest
	{
		[XmlAttribute("data-description")]
		public string					Description;
		[XmlAttribute("data-sender")]
		public string					SenderAddress;
		[XmlAttribute("data-dhash")]
		public byte[]					DirectoryHash;
		[XmlAttribute("data-createdAtUtc")]
		public DateTime					CreatedAtUtc;
		[XmlAttribute("data-mediaid")]
		public Guid						MediaId;
		[XmlAttribute("data-orgid")]
		public string					OrganizationId;
		[XmlAttribute("data-server")]
		public string					ServerName;
		[XmlAttribute("data-label")]
		public string					MediaLabel;

		[XmlElement("entry")]
		public List<LftManifestEntry>	Entries = new List<LftManifestEntry>();

		/// <summary>
		/// Limit used by createEntry for a file entry's generated Path: parent path length plus
		/// base name plus extension.
		/// </summary>
		public static int				MaxPathLength = 200;

		/// <summary>
		/// Characters replaced by '_' in generated names: the platform's invalid file-name
		/// characters plus the extra separators and control characters listed here.
		/// </summary>
		private static char[]			s_notAllowedCh = (new string(Path.GetInvalidFileNameChars()) +
			";:<>/\\*?\"\x0" + "\x09\x0A\x0D\x00\x202A\x202D\x202B\x202E\x202C\x2066\x2067\x2068\x2069").ToCharArray();

		// XHTML handling

		public string ToXhtml(XslCompiledTransform transform = null)
		{
			TemplateExpander templateExpander = new TemplateExpander();

			// Without a caller-supplied stylesheet, the one embedded in this assembly whose
			// resource name ends with the filter is loaded.
			if (transform == null)
			{
				transform = new XslCompiledTransform();
				string filter = ".Resources.lftmanifest.xslt";
				foreach (string resourceName in Assembly.GetExecutingAssembly().GetManifestResourceNames())
					if (resourceName.EndsWith(filter))
						using (System.IO.Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
							using (XmlReader reader = XmlReader.Create(resourceStream))
								transform.Load(reader);
			}

			// The manifest is serialized to memory and reloaded as an XmlDocument, so the XSLT
			// sees the element and attribute names XmlSerializer produces; the position reset lets
			// Load read from the start.
			MemoryStream ms = new MemoryStream();
			XmlSerializer xs = new XmlSerializer(GetType());
			xs.Serialize(ms, this);

			XmlDocument xDoc = new XmlDocument();
			ms.Position = 0;
			xDoc.Load(ms);

			StringWriter output = new StringWriter();
			transform.Transform(xDoc, null, output);

			return output.ToString();
		}

		/// <summary>
		/// Parses XHTML built from a manifest: the first element whose data-lft-type is "manifest"
		/// supplies the manifest's attributes, and every element whose data-lft-type is "entry",
		/// anywhere in the document and in document order, becomes an entry. Throws
		/// InvalidDataException if there is no manifest element.
		/// </summary>
		public static LftManifest LoadXhtml(string html)
		{
			LftManifest result = null;

			HtmlDocument document = new HtmlDocument();
			// Original case is kept so attribute names such as data-createdAtUtc still match the
			// case-sensitive XmlSerializer mapping; XML output is switched on only after parsing,
			// for the WriteTo calls below.
			document.OptionOutputOriginalCase = true;
			document.LoadHtml(html);
			document.OptionOutputAsXml = true;

			// manifest POCO
			foreach (HtmlNode node in document.DocumentNode.Descendants().Where(c => c.Attributes.Contains("data-lft-type")))
			{
				if (node.Attributes["data-lft-type"].Value == "manifest")
				{
					// The clone is renamed to the serializer's root name and emptied, so only its
					// attributes are deserialized and nested markup cannot interfere.
					HtmlNode clone = node.CloneNode("manifest");
					clone.RemoveAllChildren();
					StringWriter sw = new StringWriter();
					clone.WriteTo(sw);
					XmlSerializer xs = new XmlSerializer(typeof(LftManifest));
					// If the created-at attribute arrives in a different letter case,
					// XmlSerializer reports it as unknown; this handler still parses it and
					// adjusts it to UTC.
					xs.UnknownAttribute += (sender, e) =>
					{
						if (string.Equals(e.Attr.LocalName, "data-createdAtUtc", StringComparison.OrdinalIgnoreCase) && e.ObjectBeingDeserialized is LftManifest)
							((LftManifest)e.ObjectBeingDeserialized).CreatedAtUtc = DateTime.Parse(e.Attr.Value, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
					};
					result = (LftManifest)xs.Deserialize(new StringReader(sw.ToString()));
					break;
				}
			}

			if (result == null)
				throw new InvalidDataException("Invalid manifest");

			// entries
			XmlSerializer xsEntry = new XmlSerializer(typeof(LftManifestEntry));
			foreach (HtmlNode node in document.DocumentNode.Descendants().Where(c => c.Attributes.Contains("data-lft-type")))
			{
				if (node.Attributes["data-lft-type"].Value == "entry")
				{
					HtmlNode clone = node.CloneNode("entry");
					clone.RemoveAllChildren();
					StringWriter sw = new StringWriter();
					clone.WriteTo(sw);
					result.Entries.Add((LftManifestEntry)xsEntry.Deserialize(new StringReader(sw.ToString())));
				}
			}

			return result;
		}

		// Container handling

		public void ToContainer(IContainer container, Func<LftManifestEntry, AlgorithmId> algorithmFunc = null)
		{
			// Writes the manifest into container: parameters and label first, then each entry in
			// list order. A parent folder must appear earlier in Entries, or the dictionary lookup
			// below throws KeyNotFoundException; CreateFromContainer's order meets this.
			if (container == null)
				throw new ArgumentNullException(nameof(container));

			// Unless the caller chooses per entry, every file stream uses Sha256_GZip_AES256.
			if (algorithmFunc == null)
				algorithmFunc = (_) => AlgorithmId.Sha256_GZip_AES256;

			// A non-empty OrganizationId must be GUID text, because Guid.Parse throws otherwise;
			// null or empty becomes no organization.
			container.SDXParameters = new SDXParameters()
			{
				MediaId = MediaId,
				OrganizationId = String.IsNullOrEmpty(OrganizationId) ? (Nullable<Guid>)null : Guid.Parse(OrganizationId),
				ServerName = ServerName
			};

			container.MediaLabel = MediaLabel;

			// Folders created so far, keyed by manifest NodeId, so later entries can find their
			// parent.
			Dictionary<uint, IDirectoryNode> existingFolders = new Dictionary<uint, IDirectoryNode>();

			foreach (LftManifestEntry entry in this.Entries)
			{
				INode node;

				// The entry carrying the root's NodeId is mapped onto the existing root rather
				// than creating a node; its name is replaced only when the manifest gives one.
				if (entry.NodeId == container.Root.NodeId)
				{
					node = container.Root;
					existingFolders[entry.NodeId] = container.Root;
					if (!string.IsNullOrEmpty(entry.Name))
						node.Name = entry.Name;
				}
				else
				{
					IDirectoryNode parent = existingFolders[entry.ParentId];

					if (entry.IsFolder)
					{
						node = parent.CreateSubdirectory(entry.NodeId, entry.Name, entry);
						existingFolders[entry.NodeId] = node.ToDirectory();
					}
					else
					{
						IFileNode file = parent.CreateFile(entry.NodeId, entry.Name, true);
						// A negative Length (-1 from createEntry) means unknown and leaves the
						// container's length unset.
						if (entry.Length >= 0)
							file.LengthUncompressed = entry.Length;
						node = file;
					}
				}

				node.LastAccessTimeUtc = entry.LastAccessTimeUtc;
				node.ModificationTimeUtc = entry.ModificationTimeUtc;
				node.CreationTimeUtc = entry.CreationTimeUtc;
				node.Extra = entry.Extra;
				node.Attributes = (FileAttributes)entry.Attributes;

				// Folders carry no stream; each file gets one default (null-named) stream with the
				// chosen algorithm, and a stored hash overrides the stream's hash only when
				// present.
				if (entry.IsFolder)
					continue;

				IStreamInfo stream = node.ToFile().AddStream(null, entry, algorithmFunc(entry), entry.StreamExtra);
				if (entry.Hash != null)
					stream.Hash = entry.Hash;
			}
		}

		/// <summary>
		/// Builds a manifest from container: identifiers and label are copied, a SHA-512 directory
		/// hash is required (InvalidOperationException if none is returned), and CreatedAtUtc is
		/// the current time. The root becomes the first entry, with parent id 0 and path "/", and
		/// process appends the rest.
		/// </summary>
		public static LftManifest CreateFromContainer(string urlBase, IContainer container)
		{
			if (container == null)
				throw new ArgumentNullException(nameof(container));

			LftManifest result = new LftManifest() { MediaId = container.SDXParameters.MediaId };
			result.OrganizationId = (container.SDXParameters.OrganizationId == null ? null : container.SDXParameters.OrganizationId.Value.ToString());
			result.ServerName = container.SDXParameters.ServerName;
			result.DirectoryHash = container.CalculateDirectoryHash(HashAlgorithmId.Sha512);
			result.MediaLabel = container.MediaLabel;
			result.CreatedAtUtc = DateTime.UtcNow;

			if (result.DirectoryHash == null)
				throw new InvalidOperationException("Invalid container. Directory hash must be available");

			// Directory NodeIds already expanded; a directory reached a second time is still
			// listed as an entry, but its children are not listed again.
			HashSet<uint> visited = new HashSet<uint>();

			LftManifestEntry root = result.createEntry(0, "/", "/", container.Root, urlBase);
			result.Entries.Add(root);
			result.process(urlBase, container.Root, "/", "/", visited);

			return result;
		}

		/// <summary>
		/// Depth-first walk: each child's entry is added directly before the entries of its own
		/// subtree, and the child's Path and FullPath plus '/' become the prefix for the next
		/// level.
		/// </summary>
		private void process(string urlBase, IDirectoryNode node, string path, string fullPath, HashSet<uint> visited)
		{
			if (visited.Contains(node.NodeId))
				return;

			visited.Add(node.NodeId);
			// Names already used in this one folder, compared case-insensitively, so createEntry
			// can make sibling output names unique.
			HashSet<string> existingNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

			foreach (INode i in node.Entries)
			{
				LftManifestEntry data = createEntry(node.NodeId, path, fullPath, i, urlBase, existingNames);
				this.Entries.Add(data);
				IDirectoryNode subf = i.ToDirectory();
				if (subf != null)
					process(urlBase, subf, data.Path + "/", data.FullPath + "/", visited);
			}
		}

		/// <summary>
		/// Builds one entry. Name and FullPath keep the original node name, while Path and Url use
		/// a generated name: trimmed, with disallowed characters replaced, folders named by their
		/// NodeId, long file names shortened, and duplicates within a folder numbered.
		/// </summary>
		private LftManifestEntry createEntry(uint parentId, string path, string fullPath, Obrabex.Sdx.Container.INode e, string urlBase, HashSet<string> existingNames = null)
		{
			IFileNode isFile = e.ToFile();

			byte[] hash = null;
			uint streamExtra = 0;
			// Hash and StreamExtra come from the node's default stream if it has one; otherwise
			// they stay null and 0.
			IStreamInfo si = e.FindStream(null);
			if (si != null)
			{
				hash = si.Hash;
				streamExtra = si.Extra;
			}
            
			string fnBase = (e.Name ?? string.Empty).Trim();
			int ndx;
			// Each pass replaces every occurrence of the first disallowed character found, so the
			// loop ends once none remain.
			while ((ndx = fnBase.IndexOfAny(s_notAllowedCh)) != -1)
				fnBase = fnBase.Replace(fnBase[ndx], '_');

			string fnExtension = "";
			// The extension starts at the last dot, so "a.tar.gz" splits into "a.tar" and ".gz"; a
			// name without a dot has no extension.
			ndx = fnBase.LastIndexOf('.');
			if (ndx > -1)
			{
				fnExtension = fnBase.Substring(ndx);
				fnBase = fnBase.Substring(0, ndx);
			}

			// shorten to MaxPathLength
			if (isFile == null)
			{
				// Folders take their NodeId as the generated name, so folder paths do not depend
				// on folder names.
				fnBase = e.NodeId.ToString();
				fnExtension = "";
			}
			else if (fnBase.Length + fnExtension.Length + path.Length > MaxPathLength)
			{
				// Example with MaxPathLength 200: a 180-character path, a 30-character base and
				// ".txt" total 214, so max = 200 - 180 - 4 = 16 and the base is cut to 16
				// characters. An extension longer than 20 first becomes ".dat", and if 10 or fewer
				// characters remain the NodeId is used instead.
				if (fnExtension.Length > 20)
					fnExtension = ".dat";

				int max = MaxPathLength - path.Length - fnExtension.Length;

				if (max > 10)
					fnBase = fnBase.Substring(0, Math.Min(max, fnBase.Length));
				else
					fnBase = e.NodeId.ToString();
			}

			if (existingNames != null)
			{
				// On a clash the base gets a counter: with "a.txt" taken, "a-2.txt" is tried, then
				// "a-3.txt", until a free name is found; the chosen name is recorded for later
				// siblings.
				if (existingNames.Contains(fnBase + fnExtension))
				{
					string orgFnBase = fnBase;
					int ndxToAdd = 2;
					while (existingNames.Contains(orgFnBase + fnExtension))
					{
						orgFnBase = fnBase + "-" + ndxToAdd.ToString();
						ndxToAdd++;
					}
					fnBase = orgFnBase;
				}
				existingNames.Add(fnBase + fnExtension);
			}

			// Url is urlBase without its trailing '/' followed by the URI-escaped generated path,
			// or null when urlBase is blank. Length is -1 for folders and for files whose
			// uncompressed length is unknown.
			LftManifestEntry result = new LftManifestEntry()
			{
				IsFolder = (isFile == null),
				Attributes = (uint)e.Attributes,
				Name = e.Name,
				NodeId = e.NodeId,
				ParentId = parentId,
				Path = path + fnBase + fnExtension,
				FullPath = fullPath + e.Name,
				Url = !String.IsNullOrWhiteSpace(urlBase) ? urlBase.TrimEnd('/') + Uri.EscapeUriString(path + fnBase + fnExtension) : null,
				CreationTimeUtc = e.CreationTimeUtc,
				ModificationTimeUtc = e.ModificationTimeUtc,
				LastAccessTimeUtc = e.LastAccessTimeUtc,
				Extra = e.Extra,
				StreamExtra = streamExtra,
				Hash = hash,
				Length = isFile != null ? (isFile.LengthUncompressed != null ? (long)isFile.LengthUncompressed : -1) : -1,
			};
			return result;
		}
	}
}
