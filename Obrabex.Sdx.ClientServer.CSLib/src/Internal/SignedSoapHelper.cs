/*
 * Adds WS-Security signatures to SOAP envelopes held as XmlDocument and checks the signatures on
 * replies. Sign marks the Body and a new Timestamp with wsu:Id values, signs both with the
 * certificate's RSA key and appends the Signature to the Security header. VerifySecurity checks a
 * reply in a fixed order: signature present, signer accepted and signature valid, Body referenced,
 * timestamp fresh, request confirmed. Each failed step throws MessageSecurityException. Both
 * methods use WsuSignedXml so that references like "#body" resolve to elements carrying wsu:Id.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.ServiceModel.Security;
using System.Xml;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    /// <summary>
    /// Signs SOAP envelopes with the user certificate and verifies the signed replies of the server (certificate
    /// authentication). The signature covers the Body and a wsu:Timestamp and sits in the wsse:Security header;
    /// a reply confirms the signature of its request with a wsse11:SignatureConfirmation.
    /// </summary>
    internal static class SignedSoapHelper
    {
        private const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        private const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
        private const string Wsse11Ns = "http://docs.oasis-open.org/wss/oasis-wss-wssecurity-secext-1.1.xsd";

        /// <summary>
        /// If the base lookup finds nothing, the override scans all elements in document order and
        /// returns the first whose wsu:Id equals the value.
        /// </summary>
        private class WsuSignedXml : SignedXml
        {
            public WsuSignedXml(XmlDocument doc) : base(doc) { }

            public override XmlElement GetIdElement(XmlDocument document, string idValue)
            {
                return base.GetIdElement(document, idValue)
                    ?? document.SelectNodes("//*").OfType<XmlElement>().FirstOrDefault(e => e.GetAttribute("Id", WsuNs) == idValue);
            }
        }

        /// <summary>Signs the envelope and returns the signature value (base64).</summary>
        public static string Sign(XmlDocument doc, X509Certificate2 certificate)
        {
            var envelope = doc.DocumentElement;
            // A Header is created when missing and prepended, so it comes before the Body.
            var header = envelope.FindChildElement("Header", envelope.NamespaceURI);
            if (header == null)
                header = (XmlElement)envelope.PrependChild(doc.Element("s:Header", envelope.NamespaceURI));
            // An existing Security header is reused, so the timestamp and signature join any
            // content already in it.
            var security = header.FindChildElement("Security", WsseNs)
                ?? (XmlElement)header.AppendChild(doc.Element("wsse:Security", WsseNs));

            // A single instant drives both times: at 10:00:00Z, Created is 10:00:00Z and Expires
            // is 10:05:00Z.
            var now = DateTime.UtcNow;
            security.AppendChild(doc.Element("wsu:Timestamp", WsuNs,
                doc.Attribute("wsu:Id", WsuNs, "ts"),
                doc.Element("wsu:Created", WsuNs, XmlConvert.ToString(now, XmlDateTimeSerializationMode.Utc)),
                doc.Element("wsu:Expires", WsuNs, XmlConvert.ToString(now.AddMinutes(5), XmlDateTimeSerializationMode.Utc))));
            // The Id "body" is what the "#body" reference below points at, as "ts" is for "#ts".
            envelope.FindChildElement("Body", envelope.NamespaceURI).SetAttributeNode(doc.Attribute("wsu:Id", WsuNs, "body"));

            using var signingKey = certificate.GetRSAPrivateKey();
            var signed = new WsuSignedXml(doc) { SigningKey = signingKey };
            // Exclusive canonicalization keeps namespace declarations inherited from the envelope
            // out of the digests.
            signed.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
            foreach (var id in new[] { "#body", "#ts" })
            {
                var reference = new Reference(id);
                reference.AddTransform(new XmlDsigExcC14NTransform());
                signed.AddReference(reference);
            }
            signed.KeyInfo = new KeyInfo();
            signed.KeyInfo.AddClause(new KeyInfoX509Data(certificate));
            // The Signature element is appended only after it is computed, so it is not part of
            // the signed content.
            signed.ComputeSignature();
            security.AppendChild(doc.ImportNode(signed.GetXml(), true));
            // The returned value can be passed to VerifySecurity as requestSignature.
            return Convert.ToBase64String(signed.SignatureValue);
        }

        /// <summary>
        /// Verifies a signed reply: a signature over the Body by one of the server certificates (or, without any, by a
        /// certificate that <paramref name="verifyCertificate"/> accepts), a timestamp no older than
        /// <paramref name="maxAge"/>, and the confirmation of the request signature. Throws on failure.
        /// </summary>
        public static void VerifySecurity(XmlDocument doc, X509Certificate2Collection serverCertificates, Predicate<X509Certificate2> verifyCertificate, string requestSignature, TimeSpan maxAge)
        {
            var envelope = doc.DocumentElement;
            // A missing Header, Security or Signature element each ends in the "not signed"
            // exception.
            var security = envelope.FindChildElement("Header", envelope.NamespaceURI)?.FindChildElement("Security", WsseNs);
            var signature = security?.FindChildElement("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signature == null)
                throw new MessageSecurityException("The reply is not signed.");

            var signed = new WsuSignedXml(doc);
            signed.LoadXml(signature);
            // Only the first certificate found in the X509Data clauses is used. Without one,
            // certificate is null and the reply is rejected.
            var certificate = signed.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(x => x.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
            // When serverCertificates is non-empty, only a thumbprint match counts and
            // verifyCertificate is ignored. Otherwise a null predicate rejects the reply.
            var trusted = certificate != null && (serverCertificates != null && serverCertificates.Count != 0
                ? serverCertificates.Cast<X509Certificate2>().Any(c => c.Thumbprint == certificate.Thumbprint)
                : verifyCertificate != null && verifyCertificate(certificate));
            // The true argument checks only the signature itself, not the certificate chain, so
            // accepting the signer rests on the step above. CheckSignature is skipped once the
            // signer is refused.
            if (!trusted || !signed.CheckSignature(certificate, true))
                throw new MessageSecurityException("The signature of the reply is not valid.");

            var bodyId = envelope.FindChildElement("Body", envelope.NamespaceURI)?.GetAttribute("Id", WsuNs);
            // Body wsu:Id "b1" must appear as a reference "#b1". A missing or empty Id throws.
            if (String.IsNullOrEmpty(bodyId) || !signed.SignedInfo.References.Cast<Reference>().Any(r => r.Uri == "#" + bodyId))
                throw new MessageSecurityException("The body of the reply is not signed.");

            var created = security.FindChildElement("Timestamp", WsuNs)?.FindChildElement("Created", WsuNs)?.InnerText;
            // Duration makes the age absolute: with maxAge of 5 minutes, a Created time 6 minutes
            // in the future fails too. Only Created is read.
            if (created == null || (DateTime.UtcNow - XmlConvert.ToDateTime(created, XmlDateTimeSerializationMode.Utc)).Duration() > maxAge)
                throw new MessageSecurityException("The reply is too old.");

            // The unqualified Value attribute must equal requestSignature exactly; a missing
            // element yields null and fails. The check is skipped when requestSignature is null.
            if (requestSignature != null && security.FindChildElement("SignatureConfirmation", Wsse11Ns)?.GetAttribute("Value") != requestSignature)
                throw new MessageSecurityException("The reply does not confirm the request.");
        }
    }
}
