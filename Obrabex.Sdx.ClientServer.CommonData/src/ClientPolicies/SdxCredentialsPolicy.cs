/*
 * Credential policy for clients. Saving passwords starts as allowed on desktop and denied on
 * mobile until deserialized values replace these settings. KeepEncrypted and MobileOptions are
 * left out of the XML when unset.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [PolicyType("SdxCredentialsPolicy")]
    [XmlRoot(ElementName = "SdxCredentialsPolicy", Namespace = "http://sdx.obrabex.com/namespace/clientpolicies/1")]
    public class SdxCredentialsPolicy : Policy
    {
        public SdxCredentialsPolicy()
        {
            PasswordSaveDesktop = PasswordSavePermission.Allow;
            PasswordSaveMobile = PasswordSavePermission.Deny;
        }

        public PasswordSavePermission PasswordSaveDesktop { get; set; }
        public PasswordSavePermission PasswordSaveMobile { get; set; }
        public SdxCredentialList CredentialList { get; set; }
        /// <summary>
        /// Keeps a null KeepEncrypted out of the serialized policy, so "unset" and false stay
        /// distinct.
        /// </summary>
        public bool ShouldSerializeKeepEncrypted()
        {
            return KeepEncrypted.HasValue;
        }

        public bool? KeepEncrypted { get; set; }
        public MobileOptions MobileOptions { get; set; }
        public bool ShouldSerializeMobileOptions()
        {
            return MobileOptions != null;
        }
    }
}
