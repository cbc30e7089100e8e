/*
 * Defines CD burning options and the plain-text and encrypted CD configuration types that carry
 * them; only the encrypted form adds WriteSwitchBrowser.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
	[Serializable]
	[XmlType(Namespace = ClientPolicies.DefaultNamespace)]
	public class CDBurningOptions
	{
		/// <summary>
		/// Null leaves the burning speed unspecified.
		/// </summary>
		public int? BurningSpeed = null;
		public bool AskUserToChooseDrive = true;
	}

	[Serializable]
	[XmlType(Namespace = ClientPolicies.DefaultNamespace)]
	public class PlainTextCD_DEMConfiguration : DEMConfiguration
	{
		public CDBurningOptions BurningOptions { get; set; }
	}

	[Serializable]
	[XmlType(Namespace = ClientPolicies.DefaultNamespace)]
	public class EncryptedCD_DEMConfiguration : DEMConfiguration
	{
		public CDBurningOptions BurningOptions { get; set; }
		public bool WriteSwitchBrowser { get; set; }
	}
}
