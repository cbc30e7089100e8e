/*
 * Security tokens that write their own WS-Security header content into a message writer. The base
 * class fixes one write method, and each token type emits its XML through it.
 */
using System.Text;
using System.ServiceModel.Channels;
using System.Xml;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    abstract class SecurityTokenBase
    {
        public abstract void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion);            
    }

    class UsernameToken : SecurityTokenBase
    {
        public string Username;
        public string Password;

        public UsernameToken()
        {
        }

        public UsernameToken(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
        {
            // Username and Password are written with WriteString, which escapes their text, so
            // characters such as < or & don't break the XML.
            writer.WriteStartElement("UsernameToken", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd");

            writer.WriteStartElement("Username");
            writer.WriteString(Username);
            writer.WriteEndElement(); // Username

            writer.WriteStartElement("Password");
            writer.WriteString(Password);
            writer.WriteEndElement(); // Password

            writer.WriteEndElement(); // UsernameToken
        }  
    }

    class Saml2AssertionToken : SecurityTokenBase
    {
        public byte[] SamlAssertion;

        public override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
        {
            // WriteRaw does no escaping, so the bytes must decode as UTF-8 to well-formed XML. A
            // null array throws ArgumentNullException from GetString.
            writer.WriteRaw(Encoding.UTF8.GetString(SamlAssertion));
        }
    }
}
