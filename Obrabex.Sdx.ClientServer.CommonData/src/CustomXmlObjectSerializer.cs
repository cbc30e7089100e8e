using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    /// <summary>
    ///     Implements a custom XML object serializer using XmlSerializer.
    /// </summary>
    /// <typeparam name="T">Object type to serialize.</typeparam>
    public class CustomXmlObjectSerializer<T> : XmlObjectSerializer
    {
        private static readonly Dictionary<string, XmlSerializer> s_cachedSerializers = new Dictionary<string, XmlSerializer>();
        private XmlSerializer _serializer;

        private string _rootName;
        private string _rootNamespace;

        /// <summary>
        ///     Creates a new instance of CustomXmlObjectSerializer
        /// </summary>
        public CustomXmlObjectSerializer()
        {
            initialize(null, null);
        }

        /// <summary>
        ///     Creates a new instance of CustomXmlObjectSerializer
        /// </summary>
        /// <param name="qualifiedName">The XmlQualifiedName that contains the local name and namespace of the root object written by the serializer.</param>
        public CustomXmlObjectSerializer(XmlQualifiedName qualifiedName)
        {
            if (qualifiedName == null)
            {
                throw new System.ArgumentNullException("qualifiedName");
            }

            initialize(qualifiedName.Name, qualifiedName.Namespace);
        }

        private void initialize(string rootName, string rootNamespace)
        {
            _rootName = rootName;
            _rootNamespace = rootNamespace ?? string.Empty;

            if (_rootName == null)
            {
                _serializer = new XmlSerializer(typeof(T));
                return;
            }

            XmlRootAttribute rootAttribute = new XmlRootAttribute()
                                                 {
                                                     ElementName = _rootName,
                                                     Namespace = _rootNamespace
                                                 };

            string key = _rootName + "|" + _rootNamespace;

            lock(s_cachedSerializers)
            {
                if (!s_cachedSerializers.TryGetValue(key, out _serializer))
                {
                    _serializer = new XmlSerializer(typeof (T), rootAttribute);
                    s_cachedSerializers[key] = _serializer;
                }
            }
        }

        /// <summary>
        ///     Determines whether the XmlDictionaryReader is positioned on an opening tag for the serialized object.
        /// </summary>
        /// <param name="reader">The XmlDictionaryReader to check.</param>
        /// <returns>True if the reader is positioned on an opening tag for the serialized object, otherwise false.</returns>
        public override bool IsStartObject(XmlDictionaryReader reader)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }

            reader.MoveToElement();

            if (_rootName != null)
            {
                return reader.IsStartElement(_rootName, _rootNamespace);
            }

            return reader.IsStartElement();
        }

        /// <summary>
        ///     Reads the data at the current position of the XmlDictionaryReader.
        /// </summary>
        /// <param name="reader">The XmlDictionaryReader being used to read the serialized data.</param>
        /// <param name="verifyObjectName">
        ///     Determines whether to verify that the root element name and namespace of the serialized data match those expected by the DataContractSerializer.
        ///     true to verify that the root element name and namespace match those added to the known types list or those expected by the DataContractSerializer;
        ///     otherwise, false.
        /// </param>
        /// <returns>
        ///     The object that is being deserialized.
        /// </returns>
        public override object ReadObject(XmlDictionaryReader reader, bool verifyObjectName)
        {
            if (reader == null)
            {
                throw new System.ArgumentNullException("reader");
            }

            return _serializer.Deserialize(reader);
        }

        /// <summary>
        ///     Not used in this implementation - you cannot serialize a WCF service contract using XmlSerializer.
        /// </summary>
        /// <param name="writer">The XmlDictionaryWriter being used to write the serialized data.</param>
        /// <param name="graph">The object that is being serialized.</param>
        public override void WriteStartObject(XmlDictionaryWriter writer, object graph)
        {
            // We cannot implement this part.
            // It writes an informational comment about the WCF service contract, for example:
            // <!-- GetTransactionContent service. -->
            // The XmlSerializer won't help us generate this, as a single MethodInfo may be part of multiple service contracts.
            throw new System.NotSupportedException();
        }

        /// <summary>
        ///     Writes the contents of an object to the XML output.
        /// </summary>
        /// <param name="writer">The XML output to write to.</param>
        /// <param name="graph">The object to write.</param>
        public override void WriteObjectContent(XmlDictionaryWriter writer, object graph)
        {
            if (writer == null)
            {
                throw new System.ArgumentNullException("writer");
            }

            if (writer.WriteState != WriteState.Element)
            {
                throw new System.ArgumentException(string.Format("WriteState '{0}' is invalid.", writer.WriteState));
            }

            // The DataContractSerializer wants to generate an XmlQualifiedName for the root tag.
            // So, we need to wrap the XmlSerializer generated XML in a new tag generated by the DataContractSerializer.
            // We use XmlTextReader and XmlDictionaryWriter to paste the contents of the XmlSerializer generated XML inside a root tag.
            using (MemoryStream stream = new MemoryStream())
            {
                using (XmlDictionaryWriter xmlSerializerWriter = XmlDictionaryWriter.CreateTextWriter(stream, Encoding.Unicode))
                {
                    // Generate XML with XmlSerializer inside 'fake' root tag.
                    _serializer.Serialize(xmlSerializerWriter, graph);
                    xmlSerializerWriter.Flush();

                    // Copy contents of XML inside 'fake' root tag into writer.
                    stream.Position = 0;

                    using (XmlTextReader xmlSerializerReader = new XmlTextReader(stream))
                    {
                        xmlSerializerReader.MoveToContent();

                        // Copy attributes from root element, these should be xsi:type and xsi:namespace.
                        writer.WriteAttributes(xmlSerializerReader, false);

                        // Copy child nodes from the 'fake' root element.
                        if (xmlSerializerReader.Read())
                        {
                            while (xmlSerializerReader.NodeType != XmlNodeType.EndElement)
                            {
                                writer.WriteNode(xmlSerializerReader, false);
                            }

                            // Stop reading when we get to the closing tag of the fake root element.
                            xmlSerializerReader.ReadEndElement();
                        }
                    }
                }
            }
        }

        /// <summary>
        ///     Not used in this implementation - you cannot serialize a WCF service contract using XmlSerializer.
        /// </summary>
        /// <param name="writer">The XmlDictionaryWriter being used to write the serialized data.</param>
        public override void WriteEndObject(XmlDictionaryWriter writer)
        {
            // We cannot implement this part.
            // It writes an informational comment about the WCF service contract, for example:
            // <!-- TransactionContentResponse -->
            // The XmlSerializer won't help us generate this, as a single MethodInfo may be part of multiple service contracts.
            throw new System.NotSupportedException();
        }

        /// <summary>
        ///     Writes the contents of an object to the XML output. (Unused by DataContractSerializer.)
        /// </summary>
        /// <param name="writer">The XML output to write to.</param>
        /// <param name="graph">The object to write.</param>
        public override void WriteObject(XmlDictionaryWriter writer, object graph)
        {
            if (writer == null)
            {
                throw new System.ArgumentException("writer");
            }

            // Unused by the DataContractSerializer.
            _serializer.Serialize(writer, graph);
        }
    }
}
