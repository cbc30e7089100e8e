using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    /// <summary>
    /// A text encoding binding element whose encoder hands each outgoing and incoming SOAP envelope to
    /// <see cref="OnBeforeWrite"/> and <see cref="OnBeforeRead"/> as an <see cref="XmlDocument"/>, e.g. to sign and verify it.
    /// </summary>
    public class CustomTextMessageBindingElement : MessageEncodingBindingElement
    {
        private readonly Encoding _encoding;

        public override MessageVersion MessageVersion { get; set; }

        /// <summary>Called with the outgoing envelope; returns true where it changed the document.</summary>
        public Predicate<XmlDocument> OnBeforeWrite { get; set; }

        /// <summary>Called with the incoming envelope; returns true where it changed the document.</summary>
        public Predicate<XmlDocument> OnBeforeRead { get; set; }

        public CustomTextMessageBindingElement(MessageVersion messageVersion, Encoding encoding)
        {
            MessageVersion = messageVersion;
            _encoding = encoding;
        }

        public override MessageEncoderFactory CreateMessageEncoderFactory()
        {
            var mediaType = MessageVersion.Envelope == EnvelopeVersion.Soap12 ? "application/soap+xml" : "text/xml";
            return new CustomTextMessageEncoderFactory(mediaType, _encoding.WebName, MessageVersion)
            {
                OnBeforeWrite = OnBeforeWrite,
                OnBeforeRead = OnBeforeRead
            };
        }

        public override BindingElement Clone()
        {
            return new CustomTextMessageBindingElement(MessageVersion, _encoding)
            {
                OnBeforeWrite = OnBeforeWrite,
                OnBeforeRead = OnBeforeRead
            };
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            context.BindingParameters.Add(this);
            return context.BuildInnerChannelFactory<TChannel>();
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return context.CanBuildInnerChannelFactory<TChannel>();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            if (typeof(T) == typeof(XmlDictionaryReaderQuotas))
                return (T)(object)XmlDictionaryReaderQuotas.Max;
            return base.GetProperty<T>(context);
        }
    }
}
