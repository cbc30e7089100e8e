/*
 * Helpers for building and searching XML with System.Xml. Element creates a namespaced element,
 * puts each child into either its attribute list or its child nodes, then appends optional text.
 * Attribute creates an attribute that already holds a value. FindChildElement returns the first
 * direct child element that matches a local name and a namespace.
 */
using System;
using System.Linq;
using System.Xml;

namespace Obrabex.Sdx.ClientServer.CSLib
{
    internal static class XmlDocumentExtensions
    {
        public static XmlElement Element(this XmlDocument doc, string name, string ns, string value, params XmlNode[] children)
        {
            XmlElement element = doc.CreateElement(name, ns);
            foreach (var node in children)
            {
                // Null children are skipped, so callers can pass optional nodes inline.
                if (node != null)
                {
                    if (node is XmlAttribute)
                    {
                        element.Attributes.Append((XmlAttribute)node);
                    }
                    else
                    {
                        element.AppendChild(node);
                    }
                }
            }
            // Text is added after the child nodes, so children a and b with value "x" give
            // <e><a/><b/>x</e>.
            if (value != null)
            {
                element.AppendChild(doc.CreateTextNode(value));
            }
            return element;
        }
        public static XmlElement Element(this XmlDocument doc, string qualifiedName, string ns, params XmlNode[] children)
        {
            return doc.Element(qualifiedName, ns, null, children);
        }
        public static XmlAttribute Attribute(this XmlDocument doc, string qualifiedName, string ns, string value)
        {
            XmlAttribute att = doc.CreateAttribute(qualifiedName, ns);
            att.Value = value;
            return att;
        }

        public static XmlAttribute Attribute(this XmlDocument doc, string name, string value)
        {
            // A null namespace gives an attribute with no namespace.
            return doc.Attribute(name, null, value);
        }
        public static XmlElement FindChildElement(this XmlElement element, string localName, string ns)
        {
            // Only direct children are searched. A namespace of "*" matches any namespace, and the
            // result is null when nothing matches.
            return element.ChildNodes.OfType<XmlElement>().FirstOrDefault(x => x.LocalName == localName && (ns == "*" || x.NamespaceURI == ns));
        }
    }
}
