/*
 * Builds a MailTips request with SoapBuilder and parses it back as XML. The test checks the SOAP
 * envelope, the Exchange2013 version header, and a GetServiceConfiguration body for the escaped
 * address.
 */
using System.Linq;
using System.Xml.Linq;
using Obrabex.Mobile.Services;
using Xunit;

namespace Obrabex.Mobile.Common.Tests
{
    public class SoapBuilderTests
    {
        /// <summary>
        /// The SOAP 1.1 envelope namespace and the EWS messages and types namespaces that the
        /// request elements use.
        /// </summary>
        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace M = "http://schemas.microsoft.com/exchange/services/2006/messages";
        static readonly XNamespace T = "http://schemas.microsoft.com/exchange/services/2006/types";

        [Fact]
        public void MailTipsRequestIsAnEscapedGetServiceConfigurationEnvelope()
        {
            // The address contains &, < and >. Parsing would fail unless these were escaped, and
            // Value returns them unescaped.
            var xml = new SoapBuilder().WithEmail("a&b<c>@example.com").MailTipsRequest().Build();

            var envelope = XDocument.Parse(xml).Root;
            Assert.Equal(Soap + "Envelope", envelope.Name);
            Assert.Equal("Exchange2013", envelope.Element(Soap + "Header").Element(T + "RequestServerVersion").Attribute("Version").Value);

            // Single requires the body to hold exactly one request element.
            var request = envelope.Element(Soap + "Body").Elements().Single();
            Assert.Equal(M + "GetServiceConfiguration", request.Name);
            Assert.Equal("a&b<c>@example.com", request.Element(M + "ActingAs").Element(T + "EmailAddress").Value);
            Assert.Equal("SMTP", request.Element(M + "ActingAs").Element(T + "RoutingType").Value);
            Assert.Equal("MailTips", request.Element(M + "RequestedConfiguration").Element(M + "ConfigurationName").Value);
        }
    }
}
