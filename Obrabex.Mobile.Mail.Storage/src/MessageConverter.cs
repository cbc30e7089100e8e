using System;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using Newtonsoft.Json;

namespace Obrabex.Mobile.Mail.Storage
{
    /// <summary>
    /// JSON message converter
    /// </summary>
    /// <seealso cref="Newtonsoft.Json.JsonConverter{Obrabex.Mobile.Common.Contracts.IMailMessage}" />
    internal class MessageConverter : JsonConverter<IMailMessage>
    {
        private readonly string _basePath;
        private readonly Func<string, string, string> _toFolderPath;
        /// <summary>
        /// Initializes a new instance of the <see cref="MessageConverter"/> class.
        /// </summary>
        /// <param name="basePath">The base path.</param>
        /// <param name="toFolderNameFunc">Helper function to build the attachment folder path.</param>
        public MessageConverter(string basePath, Func<string,string, string> toFolderNameFunc)
        {
            _basePath = basePath;
            _toFolderPath = toFolderNameFunc;

        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="T:Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of the object being read. If there is no existing value then <c>null</c> will be used.</param>
        /// <param name="hasExistingValue">The existing value has a value.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>
        /// The object value.
        /// </returns>
        public override IMailMessage ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType, IMailMessage existingValue, bool hasExistingValue, JsonSerializer serializer)
        {
            var attachmentSerializer = new Newtonsoft.Json.JsonSerializer();
            attachmentSerializer.Converters.Add(new AttachmentConverter(_basePath, _toFolderPath));
            var message = attachmentSerializer.Deserialize<Obrabex.Mobile.Common.Models.MailMessage>(reader);
            return message;
        }

        /// <summary>
        /// Writing is not supported by this converter.
        /// </summary>
        /// <param name="writer">The <see cref="T:Newtonsoft.Json.JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, IMailMessage value, JsonSerializer serializer)
        {
            throw new NotSupportedException("Writing mail messages is not supported by this converter.");
        }
    }
}
