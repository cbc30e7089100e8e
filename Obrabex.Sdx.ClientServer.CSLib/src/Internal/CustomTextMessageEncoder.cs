/*
 * Encodes SOAP messages as text and lets the factory's OnBeforeWrite and OnBeforeRead callbacks
 * inspect or rewrite each whole envelope as an XmlDocument. On write, the message is serialized
 * with the factory's charset, passed through filter, then copied into a pooled buffer or written
 * to a stream. On read, the buffered overload copies the bytes out and returns the pool buffer,
 * then the stream overload reads everything, filters it and parses it. The filtered bytes replace
 * the original only when the callback returns true.
 */
using System;
using System.IO;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;

namespace Obrabex.Sdx.ClientServer.CSLib.Internal
{
    /// <summary>
    /// Text message encoder that passes each envelope through the callbacks of its factory.
    /// </summary>
    internal class CustomTextMessageEncoder : MessageEncoder
    {
        /// <summary>
        /// The media type, charset, message version and callbacks are read from the factory on
        /// every call.
        /// </summary>
        private readonly CustomTextMessageEncoderFactory _factory;
        private readonly Encoding _encoding;

        public CustomTextMessageEncoder(CustomTextMessageEncoderFactory factory)
        {
            _factory = factory;
            // Encoding.GetEncoding throws when the factory's charset name is unknown.
            _encoding = Encoding.GetEncoding(factory.CharSet);
        }

        /// <summary>
        /// For example, media type "application/soap+xml" and charset "utf-8" give
        /// "application/soap+xml; charset=utf-8".
        /// </summary>
        public override string ContentType => _factory.MediaType + "; charset=" + _factory.CharSet;

        public override string MediaType => _factory.MediaType;

        public override MessageVersion MessageVersion => _factory.MessageVersion;

        public override bool IsContentTypeSupported(string contentType)
        {
            // Any content type starting with the media type is accepted, ignoring case, so
            // "text/xml; charset=ISO-8859-1" passes even where the base check refuses it.
            return base.IsContentTypeSupported(contentType) || contentType.StartsWith(MediaType, StringComparison.OrdinalIgnoreCase);
        }

        public override Message ReadMessage(ArraySegment<byte> buffer, BufferManager bufferManager, string contentType)
        {
            // The bytes are copied out before the buffer goes back to the pool, because a pooled
            // buffer can be handed out again and overwritten.
            var data = new byte[buffer.Count];
            Array.Copy(buffer.Array, buffer.Offset, data, 0, data.Length);
            bufferManager.ReturnBuffer(buffer.Array);
            return ReadMessage(new MemoryStream(data), int.MaxValue, contentType);
        }

        public override Message ReadMessage(Stream stream, int maxSizeOfHeaders, string contentType)
        {
            var data = filter(readAll(stream), _factory.OnBeforeRead);
            var reader = XmlDictionaryReader.CreateTextReader(data, XmlDictionaryReaderQuotas.Max);
            return Message.CreateMessage(reader, maxSizeOfHeaders, MessageVersion);
        }

        public override ArraySegment<byte> WriteMessage(Message message, int maxMessageSize, BufferManager bufferManager, int messageOffset)
        {
            var data = write(message);
            // The pool may hand back a larger array, so the segment is bounded explicitly: 1000
            // bytes at offset 64 need at least 1064 bytes and occupy 64 to 1063.
            var buffer = bufferManager.TakeBuffer(data.Length + messageOffset);
            Array.Copy(data, 0, buffer, messageOffset, data.Length);
            return new ArraySegment<byte>(buffer, messageOffset, data.Length);
        }

        public override void WriteMessage(Message message, Stream stream)
        {
            var data = write(message);
            stream.Write(data, 0, data.Length);
        }

        private byte[] write(Message message)
        {
            using (var ms = new MemoryStream())
            {
                // The writer does not own the stream, and it is disposed before ToArray so all
                // output is flushed while ms is still open.
                using (var writer = XmlDictionaryWriter.CreateTextWriter(ms, _encoding, false))
                    message.WriteMessage(writer);
                return filter(ms.ToArray(), _factory.OnBeforeWrite);
            }
        }

        private byte[] filter(byte[] data, Predicate<XmlDocument> callback)
        {
            if (callback == null)
                return data;

            // Whitespace is kept so the reloaded document matches the received bytes, which
            // signature digests depend on.
            var doc = new XmlDocument { PreserveWhitespace = true };
            doc.Load(new MemoryStream(data));
            if (!callback(doc))
                return data;

            using (var ms = new MemoryStream())
            {
                // A rewritten document is saved as UTF-8 without a byte order mark, whatever
                // charset the encoder was built with.
                using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Encoding = new UTF8Encoding(false) }))
                    doc.Save(writer);
                return ms.ToArray();
            }
        }

        private static byte[] readAll(Stream stream)
        {
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
