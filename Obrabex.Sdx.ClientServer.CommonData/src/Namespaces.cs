/*
 * Holds XML namespace URIs as compile-time constants so that serialization attributes such as
 * XmlType can name them; the client policy types use ClientPolV1 this way. Changing a value
 * changes the namespace written to and expected from XML, so documents that carry the previous
 * value stop matching.
 */
namespace Obrabex.Sdx.ClientServer.CommonData
{
    public static class Namespaces
    {
        /// <summary>
        /// The first seven are the published namespaces of SOAP 1.1 and 1.2 envelopes, WS-Security
        /// utility and extension, XML Signature and WS-Addressing. Those standards fix their
        /// values.
        /// </summary>
        public const string soap11 = "http://schemas.xmlsoap.org/soap/envelope/";
        public const string soap12 = "http://www.w3.org/2003/05/soap-envelope";
        public const string wsu = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        public const string wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        public const string wsse11 = "http://docs.oasis-open.org/wss/oasis-wss-wssecurity-secext-1.1.xsd";
        public const string ds = "http://www.w3.org/2000/09/xmldsig#";
        public const string wsa = "http://www.w3.org/2005/08/addressing";

        /// <summary>
        /// The remaining namespaces share one base and end in a version segment, which is 1 for
        /// each.
        /// </summary>
        public const string QueryV1 = "http://sdx.obrabex.com/namespace/queryexpr/1";
        public const string WebV1 = "http://sdx.obrabex.com/namespace/web/1";
        public const string ClientPolV1 = "http://sdx.obrabex.com/namespace/clientpolicies/1";
        public const string ClientInfoV1 = "http://sdx.obrabex.com/namespace/clientinfo/1";
        public const string CommonDataV1 = "http://sdx.obrabex.com/namespace/data/1";
        public const string ConnectionPointV1 = "http://sdx.obrabex.com/namespace/cp/1";
        public const string TaskServiceV1 = "http://sdx.obrabex.com/namespace/taskmgr/1";
        public const string ConnectionPointAdminV1 = "http://sdx.obrabex.com/namespace/cpadmin/1";
        public const string ConnectionPointFederationV1 = "http://sdx.obrabex.com/namespace/cpfederation/1";
        public const string AuthenticationServiceV1 = "http://sdx.obrabex.com/namespace/au/1";
        public const string BillingV1 = "http://sdx.obrabex.com/namespace/billing/1";
        public const string ServerPolV1 = "http://sdx.obrabex.com/namespace/serverpolicies/1";
        public const string WebReplyV1 = "http://sdx.obrabex.com/namespace/webreply/1";
        public const string PdfV1 = "http://sdx.obrabex.com/namespace/pdf/1";
    }
}
