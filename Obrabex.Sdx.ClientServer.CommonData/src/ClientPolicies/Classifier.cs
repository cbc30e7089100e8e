/*
 * Carries classifier settings as XML data: WordSaveAction, ExcelSaveAction and PPTSaveAction, a
 * DLP scan timeout, an optional override flag, setup, hashing and audit settings, and a reclassify
 * similarity.
 */
using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [XmlRoot(Namespace = "http://sdx.vendor.example/namespace/clientpolicies/1")]
    public class Classifier
    {
        public ClassifierSaveAction WordSaveAction { get; set; }
        public ClassifierSaveAction ExcelSaveAction { get; set; }
        public ClassifierSaveAction PPTSaveAction { get; set; }

        public int DlpScanTimeout { get; set; }

        public bool? OverrideUserClassification { get; set; }

        public Guid SetupId { get; set; }
        public string HashingConfiguration { get; set; }
        public string AuditServerUrl { get; set; }

        public double ReclassifySimilarity { get; set; }

        // Serialize ReclassifySimilarity only if it is > 0.0001
        public bool ShouldSerializeReclassifySimilarity()
        {
            // Math.Abs makes the test two-sided. For example, 0 and 0.00005 are left out of the
            // XML while -0.5 is written. XmlSerializer finds this method by its ShouldSerialize
            // name.
            return Math.Abs(ReclassifySimilarity) > 0.0001;
        }
    }
}
