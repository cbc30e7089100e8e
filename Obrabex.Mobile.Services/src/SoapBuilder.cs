/*
 * Assembles the XML text of an Exchange Web Services SOAP request asking for the MailTips service
 * configuration on behalf of one SMTP address. Calls chain fluently: WithEmail stores the address,
 * MailTipsRequest builds the body from it, and Build wraps that body in the envelope. The order
 * matters, since MailTipsRequest reads the address when called and a later WithEmail call leaves
 * the stored body unchanged.
 */
using System;

namespace Obrabex.Mobile.Services
{
    public class SoapBuilder
    {
        private string _email;
        private string _request;

        public SoapBuilder WithEmail(string email)
        {
            _email = email;
            return this;
        }

        public SoapBuilder MailTipsRequest()
        {
            // The address is XML-escaped, so characters such as & or < become entities instead of
            // breaking the markup.
            _request = "<m:GetServiceConfiguration>\n"
                + "	<m:ActingAs>\n"
                + "	<t:EmailAddress>" + System.Security.SecurityElement.Escape(_email) + "</t:EmailAddress>\n"
                + "		<t:RoutingType>SMTP</t:RoutingType>\n"
                + "	</m:ActingAs>\n"
                + "	<m:RequestedConfiguration>\n"
                + "		<m:ConfigurationName>MailTips</m:ConfigurationName>\n"
                + "	</m:RequestedConfiguration>\n"
                + "</m:GetServiceConfiguration>\n";
            return this;
        }

        public string Build()
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n"
                + "<soap:Envelope xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"\n"
                + "               xmlns:m=\"http://schemas.microsoft.com/exchange/services/2006/messages\"\n"
                + "               xmlns:t=\"http://schemas.microsoft.com/exchange/services/2006/types\" \n"
                + "               xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"\n"
                + "               xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">\n"
                + "  <soap:Header>\n"
                + "    <t:RequestServerVersion Version=\"Exchange2013\" />\n"
                + "  </soap:Header>\n"
                + "  <soap:Body>\n"
                + _request
                + "  </soap:Body>\n"
                + "</soap:Envelope>";
        }
    }
}
