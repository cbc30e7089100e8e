/*
 * Plain data holders. SDXParameters ties a container to a registered media ID, and
 * EnvelopeParameters describes an envelope. They carry no logic apart from ToString for
 * diagnostics.
 */
using System;

namespace Obrabex.Sdx.Container
{
	public class SDXParameters
	{
		public Guid MediaId;

		/// <summary>
		/// The Organization the SDX Media ID is an auto-response of. Be careful not to include the
		/// org ID when it is the default (for personal users).
		/// </summary>
		public Guid? OrganizationId;

		/// <summary>
		/// Server on which the Media ID is registered
		/// </summary>
		public String ServerName;

		/// <summary>
		/// Indicates that the container is for a personal SDX account.
		/// </summary>
		public bool IsPersonal;

		public SDXParameters()
		{
		}

		/// <summary>
		/// This constructor leaves IsPersonal false, so a personal container must set it
		/// afterwards.
		/// </summary>
		public SDXParameters(Guid mediaId, Guid? organizationId, string serverName)
		{
			MediaId = mediaId;
			OrganizationId = organizationId;
			ServerName = serverName;
		}

		public override string ToString()
		{
			return $"SDXParameters(mediaID={MediaId}, orgId={OrganizationId}, server='{ServerName}', IsPersonal={IsPersonal})";
		}
	}

	public class EnvelopeParameters
	{
		public Guid EnvelopeId;
		public Guid ServerId;
		public String ServerName;
		public byte[] EncryptedEnvelopeKey;

		/// <summary>
		/// The text leaves out ServerId and EncryptedEnvelopeKey.
		/// </summary>
		public override string ToString()
		{
			return $"EnvelopeParameters(envelopeID={EnvelopeId}, server='{ServerName}')";
		}

	}
}
