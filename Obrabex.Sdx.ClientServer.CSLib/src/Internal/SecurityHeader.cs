using System.ServiceModel.Channels;
using System.Xml;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    /// <summary>
    /// The WS-Security header of a request; its contents are written by the token of the call.
    /// </summary>
    class SecurityHeader : MessageHeader
    {
        public SecurityTokenBase Token;

        public override string Name => "Security";

        public override string Namespace => "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";

        public override bool MustUnderstand => true;

        protected override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
        {
            Token.OnWriteHeaderContents(writer, messageVersion);
        }
    }
}
