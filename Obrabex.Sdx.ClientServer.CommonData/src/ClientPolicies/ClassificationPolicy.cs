/*
 * Declares the XML classification policy, tagged with PolicyType("ClassificationPolicy"). It holds
 * default label ids for the general, email, reply and document cases, display switches, the
 * SecurityLabel list, a Classifier and optional AdditionalRestrictions sets.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [XmlRoot(ElementName = "ClassificationPolicy", Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    [PolicyType("ClassificationPolicy")]
    public class ClassificationPolicy : Policy
    {
        public string DefaultLabelId;
        public string DefaultEmailLabelId;
        public string DefaultReplyLabelId;
        public string DefaultDocumentLabelId;
        public bool HideLabelsFromUser;
        /// <summary>
        /// ShowRestrictions starts true, so XML that omits it leaves it true rather than false.
        /// </summary>
        public bool ShowRestrictions = true;
        [Obsolete]
        public bool PromptOnSave;

        public List<SecurityLabel> Labels = new List<SecurityLabel>();

        public Classifier Classifier;
        public AdditionalRestrictions[] AdditionalRestrictions;
    }
}
