/*
 * Converts between the mobile app's mail, account and policy models and the SDX container and
 * client-server types. A mail message becomes a MIME message through ToMimeMessage, and
 * ToContainer stores that MIME message as the container's first file, followed by the attachments
 * under unique names. Clone rebuilds a container by walking its directory tree, with
 * CloneResursive, Clone and CloneNode sharing the work. The remaining methods are one-way mappings
 * for media ids, geolocation, keys, offline information and password policies.
 */
using System;
using System.Linq;
using Obrabex.Sdx.ClientServer.CommonData;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Container;
using Obrabex.Sdx.Mail;
using System.IO;
using System.Text;
using System.Collections.Generic;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Common.Crypto;
using Obrabex.Mobile.Common.Models;

namespace Obrabex.Mobile.ESI
{
	internal static class Extensions
	{
		/// <summary>
		/// Copies the container's three SDX parameters into a MediaId. ToSDXParameters below maps
		/// them back, so a round trip keeps MediaGuid, OrganizationId and ServerName.
		/// </summary>
		public static MediaId ReadMediaId(this IContainer container)
		{
			return new MediaId
			{
				MediaGuid = container.SDXParameters.MediaId,
				OrganizationId = container.SDXParameters.OrganizationId,
				ServerName = container.SDXParameters.ServerName
			};
		}

		public static SDXParameters ToSDXParameters(this MediaId mediaId)
		{
			return new SDXParameters()
			{
				MediaId = mediaId.MediaGuid,
				OrganizationId = mediaId.OrganizationId,
				ServerName = mediaId.ServerName
			};
		}

		public static IContainer Clone(this IContainer source)
		{
			// The copy is a new container: the container-level settings are assigned across, and
			// then the tree is rebuilt node by node.
			IContainer dest = ContainerFactory.Create();
			
			dest.InfoProvider = source.InfoProvider;
			dest.KeyRetrieval = source.KeyRetrieval;
			dest.SDXParameters = source.SDXParameters;
			dest.DefaultContentsAlgorithm = source.DefaultContentsAlgorithm;
			dest.HeaderProtectionAlgorithm = source.HeaderProtectionAlgorithm;
			dest.MediaLabel = source.MediaLabel;
			// CloneResursive copies only metadata and children onto the root, so the root's name
			// has to be set here.
			dest.Root.Name = source.Root.Name;
			CloneResursive(source.Root, dest.Root);
			return dest;
		}

		/// <summary>
		/// Each file entry becomes a new file with its streams re-declared, and each directory
		/// becomes a subdirectory with the same SourceHint, which is then filled recursively. An
		/// entry that is neither a file nor a directory is not copied.
		/// </summary>
		static void CloneResursive(this IDirectoryNode source, IDirectoryNode destination)
		{
			CloneNode(source, destination);
			foreach (var child in source.Entries)
			{
				var childFileNode = child as IFileNode;
				if (childFileNode != null)
				{
					IFileNode newFileNode = destination.CreateFile(childFileNode.Name, true);
					Clone(childFileNode, newFileNode);
				}
				else
				{
					var childDirectoryNode = child as IDirectoryNode;
					if (childDirectoryNode != null)
					{
						IDirectoryNode newDirectoryNode = destination.CreateSubdirectory(childDirectoryNode.Name, childDirectoryNode.SourceHint);
						childDirectoryNode.CloneResursive(newDirectoryNode);
					}
				}
			}
		}

		/// <summary>
		/// Only the stream descriptors (name, source hint, algorithm and Extra) and the
		/// uncompressed length are copied. No stream content is read here.
		/// </summary>
		static void Clone(this IFileNode source, IFileNode destination)
		{
			source.CloneNode(destination);
			destination.LengthUncompressed = source.LengthUncompressed;
			foreach (var stream in source.Streams)
			{
				destination.AddStream(stream.Name, stream.SourceHint, stream.AlgorithmId, stream.Extra);
			}
		}

		/// <summary>
		/// Shared by files and directories: the three timestamps, Extra and Attributes.
		/// </summary>
		static void CloneNode(this INode source, INode destination)
		{
			destination.CreationTimeUtc = source.CreationTimeUtc;
			destination.ModificationTimeUtc = source.ModificationTimeUtc;
			destination.LastAccessTimeUtc = source.LastAccessTimeUtc;
			destination.Extra = source.Extra;
			destination.Attributes = source.Attributes;
		}

		/// <summary>
		/// Returns name itself when it is free. Otherwise the counter goes into the stem until no
		/// child matches: with "a.pdf" and "a-1.pdf" already present, "a.pdf" gives "a-2.pdf".
		/// </summary>
		static string GetUniqueFilename(this IDirectoryNode root, string name)
		{
			var filename = name;
			var counter = 0;
			while (root.FindChild(filename) != null)
			{
				// ++counter increments before the value is used, so the first suffix tried is 1.
				filename = string.Format("{0}-{1}{2}", Path.GetFileNameWithoutExtension(name), ++counter, Path.GetExtension(name));
			}
			return filename;
		}

		/// <summary>
		/// Formats a user's ESI username into their MediaLabel for an offline container
		/// </summary>
		public static string GetMediaLabel(this UserAccountInfo accountInfo)
		{
			var mediaLabel = new StringBuilder();

			if (!string.IsNullOrEmpty(accountInfo.DisplayName))
			{
				// Splitting on spaces with empty entries removed means repeated spaces add
				// nothing; a three-word display name gives three initials.
				foreach (string name in accountInfo.DisplayName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
				{
					mediaLabel.Append(name[0]);
				}
			}
			else if (!string.IsNullOrEmpty(accountInfo.GivenName))
			{
				mediaLabel.Append(accountInfo.GivenName[0]);
				if (!string.IsNullOrEmpty(accountInfo.MiddleName))
				{
					mediaLabel.Append(accountInfo.MiddleName[0]);
				}
				if (!string.IsNullOrEmpty(accountInfo.Surname))
				{
					mediaLabel.Append(accountInfo.Surname[0]);
				}
			}
			else
			{
				// The last fallback, used when neither a display name nor a given name exists, is
				// the first three characters of the user principal name.
				mediaLabel.Append(accountInfo.UserPrincipalName.Substring(0, 3));
			}

			// current date
			mediaLabel.AppendFormat("-{0:yyMMdd-HHmmss}", DateTime.Now);

			// Only the letters change case; the "-yyMMdd-HHmmss" local-time suffix is all digits.
			return mediaLabel.ToString().ToUpper();
		}

		/// <summary>
		/// Converts a <see cref="IMailMessage"/> to a sdx <see cref="MimeMessage"/>
		/// </summary>
		public static MimeMessage ToMimeMessage(this IMailMessage message)
		{
			using (var builder = new MimeMessageBuilder())
			{
				// The one sender recipient fills both the From and the Sender header.
				builder.From = new MimeAddress(message.Sender.Address, message.Sender.DisplayName);
				builder.Sender = new MimeAddress(message.Sender.Address, message.Sender.DisplayName);
				// TO is special as it can be null
				builder.To.AddRange(message.To?.Select(x => new MimeAddress(x.Address, x.DisplayName)) ?? Enumerable.Empty<MimeAddress>());
				// A null Cc or Bcc list adds nothing, the same as a null To list.
				builder.Cc.AddRange((message.Cc ?? Enumerable.Empty<MailRecipient>()).Select(x => new MimeAddress(x.Address, x.DisplayName)));
				builder.Bcc.AddRange((message.Bcc ?? Enumerable.Empty<MailRecipient>()).Select(x => new MimeAddress(x.Address, x.DisplayName)));
				builder.Subject = message.Subject;

				// When MessageBody is null, both the plain and the HTML body stay null.
				builder.PlainBody = message.MessageBody?.PlainText;
				builder.HtmlBody = message.MessageBody?.Html;

				return builder.Create();
			}
		}

		/// <summary>
		/// Converts a <see cref="IMailMessage"/> to a <see cref="IContainer"/>
		/// </summary>
		public static IContainer ToContainer(this IMailMessage message, IInfoProvider infoProvider, bool includeAttachments = true)
		{
			var container = ContainerFactory.Create();
			container.InfoProvider = infoProvider;
			var messageBody = message.ToMimeMessage();
			// The message body is always the first file, "messagebody.eml", and it is always
			// stored, whatever includeAttachments says.
			var node = container.Root.CreateFile("messagebody.eml", false);
			// GetLength serialises the MIME message once, so the recorded uncompressed length
			// equals its written size.
			node.LengthUncompressed = messageBody.GetLength();
			// The body uses a fixed algorithm, while each attachment takes the container's
			// DefaultContentsAlgorithm.
			node.AddStream(null, messageBody, AlgorithmId.Sha256_GZip_AES256, 9999u);
			if (includeAttachments)
			{
				foreach (var attachment in message.Attachments)
				{
					// ensure unique filenames. There is no standard behaviour, we only have FolderName and Attachments, nothing will co-relate attachments to folders
					var attachmentFilename = container.Root.GetUniqueFilename(attachment.Filename);

					// Two attachments both called "a.pdf" are stored as "a.pdf" and "a-1.pdf".
					var attachmentNode = container.Root.CreateFile(attachmentFilename, false);
					attachmentNode.LengthUncompressed = attachment.Size;
					// The attachment object itself is the stream source, and its Size becomes the
					// file's uncompressed length.
					attachmentNode.AddStream(null, attachment, container.DefaultContentsAlgorithm, 0u);
				}
			}
			return container;
		}

		/// <summary>
		/// Returns the length of a mime message
		/// </summary>
		public static long GetLength(this MimeMessage message)
		{
			// Writes the whole message into memory just to measure it, so the cost grows with the
			// message size.
			using (var memoryStream = new MemoryStream())
			{
				message.Write(memoryStream);
				return memoryStream.Length;
			}
		}

		/// <summary>
		/// Adds offline info to the container if offline is permitted
		/// </summary>
		public static void AddOfflineInfo(this IContainer container, UserAccountInfo userINfo, DataExchangeMechanism dem, MediaId mediaId, MediaProperties properties, Secret key)
		{
			// When either the exchange mechanism or its Offline part is null, the container is
			// left unchanged.
			if (dem != null && dem.Offline != null)
			{
				new MediaOfflineInformation(userINfo, dem.Offline, mediaId, key, properties).AddExtensions(container);
			}
		}

		/// <summary>
		/// Converts and sdx <see cref="GeoLocationInfo"/> to the core <see cref="Common.Models.GeolocationInfo"/>
		/// </summary>
		public static GeolocationInfo ConvertToCoreGeoInfo(this GeoLocationInfo geoInfo)
		{
			return new GeolocationInfo()
			{
				IPAddress = geoInfo.IPAddress,
				CountryCode = geoInfo.CountryCode,
				RegionCode = geoInfo.RegionCode,
				RegionName = geoInfo.RegionName,
				City = geoInfo.City,
				Postal = geoInfo.Postal,
				Latitude = geoInfo.Latitude,
				Longitude = geoInfo.Longitude
			};
		}

		/// <summary>
		/// Convert a key into a <see cref="KeyInfo"/> object
		/// </summary>
		public static KeyInfo ToKeyInfo(this MediaEncryptedKey key, byte[] kek, DateTime now)
		{
			// A key whose NotAfterUtc has already passed gets an expiry 60 seconds after now. For
			// example, now 10:00 with NotAfterUtc 09:00 gives 10:01; an expiry still ahead is kept
			// as it is.
			return new KeyInfo(key.KeyId, key.KeyType, key.WrappedKeyValue, kek,
				now > key.NotAfterUtc ? now.AddSeconds(60) : key.NotAfterUtc);
		}

		public static EsiPasswordPolicy CreateEsiPasswordPolicy(this PasswordPolicyInfo policy)
		{
			var esiPasswordPolicy = new EsiPasswordPolicy
			{
				NumberOfQuestionsToAsk = policy.NumberOfQuestionsToAsk,
				UserNote = policy.UserNote,
				SecurityQuestions = policy.Questions
			};

			// Each password constraint is mapped one to one, so a policy with no constraints gives
			// an empty array.
			var constraints = new List<EsiPasswordConstraint>();
			foreach (var passwordConstraint in policy.PasswordConstraints)
			{
				var esiPasswordConstraint = new EsiPasswordConstraint
				{
					MaxCount = passwordConstraint.MaxCount,
					MinCount = passwordConstraint.MinCount,
					Pattern = passwordConstraint.Pattern
				};
				constraints.Add(esiPasswordConstraint);
			}

			esiPasswordPolicy.PasswordConstraints = constraints.ToArray();
			return esiPasswordPolicy;
		}
	}
}
