/*
 * Models a search query (a tree of Expression nodes over Clause leaves, plus optional sort fields
 * and paging) and serializes it to XML. Each serialized value has an attribute form and an element
 * form. ExpressionSerializationFormat.IsNew chooses which form is written, while both setters
 * store into the same field, so either form is read back. Expression implements IXmlSerializable
 * itself and uses a cached XmlSerializer per known clause type, looked up by runtime type when
 * writing and by root element name when reading. Clause values kept as strings may hold templates;
 * ExpandTemplate resolves these through a visitor before Validate parses them strictly.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Reflection;
using Obrabex.Common;
using System.Runtime.Serialization;
using System.Collections;

namespace Obrabex.Sdx.ClientServer.CommonData.Search
{
    #region String, Int, Long bitmask along with DateRange -clause

    /// <summary>
    /// Clause testing a value under a bit mask, where T is the numeric type of both. Both are
    /// stored only as strings, and the typed Mask and Value properties parse and format through
    /// XmlConversionHelper on every access.
    /// </summary>
    [Serializable]
    public abstract class Bitmask<T> : Clause
    {
        /**
         * Since we need to be able to freely serialize also missing values,
         * whether it was through expanding custom template or by simply missing,
         * we'll store values that are templated (and yet to be resolved) within
         * string-fields Str_Mask and Str_Value.
         **/
        [XmlIgnore]
        public string Str_Mask;
        [XmlIgnore]
        public string Str_Value;

        public Bitmask() : base() { }
        public Bitmask(string name, T mask, T value) : base(name)
        {
            Mask = mask; Value = value;
        }
        /// <summary>
        /// Stores the raw strings without parsing them, so a template placeholder can be kept until
        /// ExpandTemplate and Validate run.
        /// </summary>
        public Bitmask(string name, string notBefore, string notAfter) : base(name)
        {
            Str_Mask = notBefore; Str_Value = notAfter;
        }

        [XmlIgnore]
        public T Mask
        {
            // Non-strict parse: a missing, unparseable or still-templated string reads as
            // default(T), which is 0 for the numeric types.
            get { return XmlConversionHelper.Convert<T>(Str_Mask, false); }
            set { Str_Mask = XmlConversionHelper.ToString<T>(value); }
        }
        [XmlIgnore]
        public T Value
        {
            get { return XmlConversionHelper.Convert<T>(Str_Value, false); }
            set { Str_Value = XmlConversionHelper.ToString<T>(value); }
        }

        public override string ToString()
        {
            // Renders as (([name] & mask)=value), printing "0" for a missing string and passing
            // the value through Subexpression.Ellipsis with a limit of 512.
            return string.Format("(([{0}] & {1})={2})", Name, Str_Mask ?? "0", Subexpression.Ellipsis(Str_Value, 512) ?? "0");
        }

        /// <summary>
        /// In each attribute and element pair, only one member returns the real value and the other
        /// returns "0". XmlSerializer omits a member equal to its DefaultValue, so only one form
        /// appears. A real value of "0" is omitted in both forms; reading then leaves the string
        /// null, which the typed property still reads as 0.
        /// </summary>
        [XmlAttribute("mask")]
        [DefaultValue("0")]
        public string xml_MaskAttr
        {
            get { return ExpressionSerializationFormat.IsNew ? Str_Mask : "0"; }
            set { Str_Mask = value; }
        }
        [XmlElement("Mask")]
        [DefaultValue("0")]
        public string xml_MaskElem
        {
            get { return ExpressionSerializationFormat.IsNew ? "0" : Str_Mask; }
            set { Str_Mask = value; }
        }

        [XmlAttribute("")]
        [DefaultValue("0")]
        public string xml_ValueAttr
        {
            get { return ExpressionSerializationFormat.IsNew ? Str_Value : "0"; }
            set { Str_Value = value; }
        }
        [XmlElement("Value")]
        [DefaultValue("0")]
        public string xml_ValueElem
        {
            get { return ExpressionSerializationFormat.IsNew ? "0" : Str_Value; }
            set { Str_Value = value; }
        }

        /// <summary>
        /// Does nothing unless the clause is marked as a template; the base class expands first,
        /// then the value and mask strings are expanded.
        /// </summary>
        public override void ExpandTemplate(IExpandVisitor visitor)
        {
            if (!Template) return;
            base.ExpandTemplate(visitor);
            Str_Value = visitor.ExpandTemplate(Str_Value);
            Str_Mask = visitor.ExpandTemplate(Str_Mask);
        }

        /// <summary>
        /// Strict parsing throws for a mask or value that is not a valid T, such as an unexpanded
        /// template; a null string passes, since Convert returns the default for null.
        /// </summary>
        public override void Validate()
        {
            base.Validate();
            XmlConversionHelper.Convert<T>(Str_Mask, true);
            XmlConversionHelper.Convert<T>(Str_Value, true);
        }
    }
    #endregion

    #region Expression class

    /// <summary>
    /// A node combining its children, which are clauses or further expressions, under And, Or or
    /// Not.
    /// </summary>
    [Serializable]
    [XmlRoot("Expression", Namespace = ExpressionSerializationFormat.Namespace)]
    public class Expression : Subexpression, IXmlSerializable
    {
        [XmlIgnore]
        public List<Subexpression> Data = new List<Subexpression>();
        /// <summary>
        /// Raw operator text as read or set, which may be a template or null; Operator interprets
        /// it.
        /// </summary>
        [XmlIgnore]
        public string Str_Operator = null;

        ///
        /// We'll cache the serializers for the supported "known" subtypes...
        ///
        private static XmlSerializerNamespaces s_ns = new XmlSerializerNamespaces(new XmlQualifiedName[]
        {
                new XmlQualifiedName("", ExpressionSerializationFormat.Namespace)
        });
        /// <summary>
        /// Filled once by the static constructor and only read afterwards. Writing a child whose
        /// runtime type is not listed there throws KeyNotFoundException, and ReadXml does not
        /// deserialize element names missing from s_nameToSerializer.
        /// </summary>
        private static Dictionary<Type, XmlSerializer> s_typeToSerializer = new Dictionary<Type, XmlSerializer>();
        private static Dictionary<string, XmlSerializer> s_nameToSerializer = new Dictionary<string, XmlSerializer>();
        static Expression()
        {
            foreach (Type t in new Type[]
            {
                typeof(DateRangeClause), typeof(IntRangeClause), typeof(IntMatchClause), typeof(IntBitmaskClause),
                typeof(StringMatchClause),  typeof(StringWildcardMatchClause), typeof(StringRegexpMatchClause), typeof(StringFreeTextClause), typeof(StringRangeClause),
                typeof(GuidMatchClause), typeof(ContentSearchClause), typeof(Expression), typeof(DoubleRangeClause), typeof(DoubleMatchClause), typeof(IsNullClause), typeof(LongRangeClause),
                typeof(LongMatchClause), typeof(LongBitmaskClause)
            })
            {
                // Every listed type must carry an XmlRootAttribute, since element 0 of the
                // attribute array is read; its ElementName is the key ReadXml looks up.
                XmlSerializer sz = new XmlSerializer(t, ExpressionSerializationFormat.Namespace);
                s_typeToSerializer[t] = sz;
                XmlRootAttribute rootAttr = (XmlRootAttribute)t.GetCustomAttributes(typeof(XmlRootAttribute), true)[0];
                s_nameToSerializer[rootAttr.ElementName] = sz;
            }
        }

        [XmlIgnore]
        public Operator Operator
        {
            // A null or unparseable operator string reads as And.
            get { return XmlConversionHelper.Convert<Operator>(Str_Operator, false, Operator.And); }
            set { Str_Operator = XmlConversionHelper.ToString<Operator>(value); }
        }

        /// <summary>
        /// Setting Operator here means every constructed expression starts with Str_Operator "And"
        /// rather than null.
        /// </summary>
        public Expression() : base() { this.Operator = Operator.And; }
        public Expression(Operator op) : this() { this.Operator = op; }
        public Expression(Subexpression subexpression) : this() { Add(subexpression); }
        public Expression(Operator op, Subexpression subexpression) : this(op) { Add(subexpression); }

        public Expression(Operator op, params Subexpression[] subexpressions)
            : this(op)
        {
            foreach (Subexpression subexpression in subexpressions)
                Add(subexpression);
        }

        public Expression(Operator op, IEnumerable<Subexpression> subexpressions) : this(op)
        {
            foreach (Subexpression subexpression in subexpressions)
                Add(subexpression);
        }

        public void Add(Subexpression subexpression)
        {
            // Not takes a single child; the check uses the operator in force at the time Add is
            // called.
            if (this.Operator == Operator.Not && Data.Count > 0)
                throw new InvalidOperationException("Operator Not allows only one argument");

            Data.Add(subexpression);
            return;
        }

        /// <summary>
        /// True when the expression holds no clause at any depth, counting null children and empty
        /// nested expressions as nothing. For example, And[Or[], null] is null, while
        /// And[Or[clause]] is not.
        /// </summary>
        public bool IsNull
        {
            get
            {
                if (Data == null || Data.Count == 0) return true;
                foreach (Subexpression e in Data)
                {
                    if (e == null) continue;
                    if (!(e is Expression)) return false;
                    if (!(e as Expression).IsNull) return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Joins children with " &amp;&amp; " or " || " and wraps the whole in "!( ... )" for Not.
        /// A nested expression with more than one child is bracketed, so And[a, Or[b, c]] prints "a
        /// &amp;&amp; ( b || c )", while a nested Not or a single-child expression prints bare.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (this.Operator == Operator.Not)
                sb.Append("!( ");

            // Loop through all elements separating them with the operator
            bool isFirst = true;
            foreach (Subexpression e in Data)
            {
                if (isFirst)
                {
                    isFirst = false;
                }
                else
                {
                    if (this.Operator == Operator.And)
                        sb.Append(" && ");
                    else if (this.Operator == Operator.Or)
                        sb.Append(" || ");
                }

                // Wrap expressions (and not these containing only one Expression for "Op.Not") in brackets
                bool wrap = false;
                Expression s = e as Expression;
                if ((s != null) && (s.Operator != Operator.Not) && (s.Data.Count > 1))
                {
                    sb.Append("( ");
                    wrap = true;
                }

                sb.Append(e.ToString());

                if (wrap)
                    sb.Append(" )");
            }

            if (this.Operator == Operator.Not)
                sb.Append(" )");

            return sb.ToString();
        }

        /// <summary>
        /// Builds a new tree by calling DeepCopy on each child and copying the raw operator string,
        /// so an unexpanded operator template is carried over as it is.
        /// </summary>
        public override object DeepCopy()
        {
            Expression newExpression = new Expression();
            foreach (Subexpression data in Data)
                newExpression.Data.Add((Subexpression)data.DeepCopy());
            newExpression.Str_Operator = this.Str_Operator;
            return newExpression;
        }

        /// <summary>
        /// Expands the operator text and every child, then parses the operator strictly, so an
        /// expansion that is not an Operator name or number throws here.
        /// </summary>
        public override void ExpandTemplate(IExpandVisitor visitor)
        {
            if (!Template) return;
            Str_Operator = visitor.ExpandTemplate(Str_Operator);
            foreach (Subexpression ex in Data) ex.ExpandTemplate(visitor);
            XmlConversionHelper.Convert<Operator>(Str_Operator, true, Operator.And);
        }

        /// <summary>
        /// Validation covers only the children; the operator is parsed strictly in ExpandTemplate.
        /// </summary>
        public override void Validate()
        {
            foreach (Subexpression ex in Data) ex.Validate();
        }

        #region XML serialization helper functions
        /// <summary>
        /// IXmlSerializable's GetShema() which should always return null
        /// </summary>
        XmlSchema IXmlSerializable.GetSchema()
        {
            // see http://www.devproconnections.com/article/Blogs/More-on-IXmlSerializable2416
            return (null);
        }

        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            //Move to the root node.
            reader.MoveToContent();
            // The depth of this Expression element stops the loop at its own end tag. In the new
            // format the operator is an attribute, while the old format uses an Operator child
            // element, which replaces it below.
            int depth = reader.Depth;
            string op = reader.GetAttribute("operator");

            if (reader.IsEmptyElement)
            {
                reader.Read();
            }
            else
            {
                // Start reading the expression element itself
                reader.ReadStartElement();
                while (reader.Depth > depth && reader.NodeType != XmlNodeType.EndElement)
                {
                    switch (reader.NodeType)
                    {
                        case XmlNodeType.Element:
                            switch (reader.LocalName)
                            {
                                case "Operator":
                                    op = reader.ReadElementContentAsString();
                                    break;

                                // The old format wraps children in a Data element, and the
                                // recursive call adds those children to this same Data list. The
                                // nested call also assigns Str_Operator from the Data element, but
                                // this outer call assigns it again at its end, so the outer
                                // operator wins.
                                case "Data":
                                    // Read the clauses wrapped in the Data element
                                    (this as IXmlSerializable).ReadXml(reader);
                                    break;

                                default:
                                    // Try get a matching deserializer for this element and deserialize it
                                    XmlSerializer sz;
                                    // A cached serializer consumes the whole clause element; for a
                                    // name without one, only Read is called, which advances a
                                    // single node.
                                    if (s_nameToSerializer.TryGetValue(reader.LocalName, out sz))
                                        Data.Add((Subexpression)sz.Deserialize(reader));
                                    else
                                        reader.Read();
                                    break;
                            }
                            break;
                        // Whitespace between child elements is allowed; any other text throws
                        // XmlException.
                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                            // Only whitespace text is allowed
                            if (reader.Value != null && reader.Value.Trim().Length > 0)
                                throw new XmlException("Expression cannot have text");
                            reader.Read();
                            break;
                        default:
                            // Skip any other node
                            reader.Read();
                            break;
                    }
                }

                //Read the end tag.
                reader.ReadEndElement();
            }

            // Assigned last so that an old-format Operator element read inside the loop replaces
            // the attribute value.
            this.Str_Operator = op;
        }

        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Read once so the operator and the children are written in the same format within
            // this element.
            bool isNew = ExpressionSerializationFormat.IsNew;

            // Write the operator element, if one exists
            if (this.Str_Operator != null && this.Str_Operator != Operator.And.ToString())
            {
                // And is the default and is never written. The new format writes an operator
                // attribute and the old one an Operator element; in the old format, an operator
                // string that does not parse reads as And and is left out.
                if (isNew)
                    writer.WriteAttributeString("operator", this.Str_Operator);
                else
                {
                    // We are outputting compatible with older SDX (where file format contained 'op' field) and thus do not write out the 'Operator' element if it is 'And'
                    if (this.Operator != Operator.And)
                        writer.WriteElementString("Operator", ExpressionSerializationFormat.Namespace, this.Str_Operator);
                }
            }

            // Now loop the list of sub expressions
            if (Data != null && Data.Count > 0)
            {
                // Wrap clauses into a 'Data' element in the old format
                if (!isNew)
                    writer.WriteStartElement("Data", ExpressionSerializationFormat.Namespace);

                // Null children are skipped. Each other child is written by the serializer cached
                // for its exact runtime type, with s_ns mapping the empty prefix to the query
                // namespace.
                foreach (Subexpression e in Data)
                {
                    if (e != null)
                        s_typeToSerializer[e.GetType()].Serialize(writer, e, s_ns);
                }

                if (!isNew)
                    writer.WriteEndElement();
            }
        }
        #endregion
    }

    #endregion

    /// <summary>
    /// Sort info (axis and direction)
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Sort", Namespace = ExpressionSerializationFormat.Namespace)]
    public class SortField
    {
        [XmlIgnore]
        public string Name;
        [XmlIgnore]
        public SortDirection Direction;

        #region XML support fields

        /// <summary>
        /// Same attribute-or-element scheme as Bitmask: one member returns the value and the other
        /// returns null or NoSort, which equals its DefaultValue and is omitted.
        /// </summary>
        [XmlAttribute("name")]
        [DefaultValue(null)]
        public string xml_NameAttr
        {
            get { return ExpressionSerializationFormat.IsNew ? Name : null; }
            set { Name = value; }
        }
        [XmlElement("Name")]
        [DefaultValue(null)]
        public string xml_NameElem
        {
            get { return ExpressionSerializationFormat.IsNew ? null : Name; }
            set { Name = value; }
        }
        [XmlAttribute("direction")]
        [DefaultValue(SortDirection.NoSort)]
        public SortDirection xml_DirectionAttr
        {
            get { return ExpressionSerializationFormat.IsNew ? Direction : SortDirection.NoSort; }
            set { Direction = value; }
        }
        [XmlElement("Direction")]
        [DefaultValue(SortDirection.NoSort)]
        public SortDirection xml_DirectionElem
        {
            get { return ExpressionSerializationFormat.IsNew ? SortDirection.NoSort : Direction; }
            set { Direction = value; }
        }
        #endregion

        /// <summary>
        /// Creates a sort instance with empty fields
        /// </summary>
        public SortField() { }
        /// <summary>
        /// Creates a sort instance with specified name and direction
        /// </summary>
        /// <param name="name">The name of the axis</param>
        /// <param name="direction">The sort direction</param>
        public SortField(string name, SortDirection direction)
        {
            Name = name;
            Direction = direction;
        }

        /// <summary>
        /// Returns a human readable string representation of the sort object
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return string.Format("[{0}] {1}", Name, Direction.ToString());
        }
    }

    /// <summary>
    /// Paging information (start index and maximum rows)
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Paging", Namespace = ExpressionSerializationFormat.Namespace)]
    public class Paging
    {
        /// <summary>
        /// The first row index to process (zero based)
        /// </summary>
        [XmlIgnore]
        public int StartRowIndex;
        /// <summary>
        /// Item count for the search results
        /// </summary>
        [XmlIgnore]
        public int MaximumRows;

        public Paging() { }
        public Paging(int startRowIndex, int maximumRows)
        {
            StartRowIndex = startRowIndex;
            MaximumRows = maximumRows;
        }

        public override string ToString()
        {
            return string.Format("Paging: {0} items starting {1}", MaximumRows, StartRowIndex);
        }

        #region xml serialization support fields

        /// <summary>
        /// Same scheme, with 0 as the omitted value: a StartRowIndex or MaximumRows of 0 is written
        /// in neither format, and it reads back as 0.
        /// </summary>
        [XmlAttribute("startRowIndex")]
        [DefaultValue(0)]
        public int xml_StartRowIndexAttr
        {
            get { return ExpressionSerializationFormat.IsNew ? StartRowIndex : 0; }
            set { StartRowIndex = value; }
        }
        [XmlElement("StartRowIndex")]
        [DefaultValue(0)]
        public int xml_StartNoIndexElem
        {
            get { return ExpressionSerializationFormat.IsNew ? 0 : StartRowIndex; }
            set { StartRowIndex = value; }
        }

        [XmlAttribute("maximumRows")]
        [DefaultValue(0)]
        public int xml_MaximumRowsAttr
        {
            get { return ExpressionSerializationFormat.IsNew ? MaximumRows : 0; }
            set { MaximumRows = value; }
        }
        [XmlElement("MaximumRows")]
        [DefaultValue(0)]
        public int xml_MaximumRowsElem
        {
            get { return ExpressionSerializationFormat.IsNew ? 0 : MaximumRows; }
            set { MaximumRows = value; }
        }

        #endregion
    }

    /// <summary>
    /// Search query object. The object holds the query expression plus the optional sort and paging information.
    /// </summary>
    [Serializable]
    [XmlRoot(ElementName = "Query", Namespace = ExpressionSerializationFormat.Namespace)]
    public class Query
    {
        /// <summary>
        /// Each part may be null; a query built only from an expression has no SortOrder and no
        /// Paging.
        /// </summary>
        public Expression Expression;
        public List<SortField> SortOrder;
        public Paging Paging;

        /// <summary>
        /// Compact output: no indentation, UTF-8 without a byte order mark, and newlines inside
        /// text written as character entities.
        /// </summary>
        private static XmlWriterSettings s_settings = new XmlWriterSettings()
        {
            Indent = false /*True here will format the data, but is redundant in size.*/,
            NewLineOnAttributes = false,
            NewLineHandling = NewLineHandling.Entitize,
            Encoding = new UTF8Encoding(false)
        };


        public Query() { }

        /// <summary>
        /// Creates Paging on demand, leaving StartRowIndex at 0.
        /// </summary>
        public void SetMaximumRows(int rows)
        {
            if (this.Paging == null)
                this.Paging = new Paging();
            this.Paging.MaximumRows = rows;
        }

        /// <summary>
        /// Create a query object from stream
        /// </summary>
        /// <param name="stream">The stream containing query serialized to XML.</param>
        public Query(Stream stream)
        {
            // A null stream leaves all three parts null; otherwise the deserialized query's parts
            // are taken over by reference.
            if (stream != null)
            {
                Query objFromStream = new XmlSerializer(this.GetType()).Deserialize(stream) as Query;
                if (objFromStream == null)
                    throw new SerializationException("Failed to load Query from stream");
                Expression = objFromStream.Expression;
                SortOrder = objFromStream.SortOrder;
                Paging = objFromStream.Paging;
            }
        }

        /// <summary>
        /// Create a query object from byte array
        /// </summary>
        /// <param name="data">The byte array containing the query serialized to XML.</param>
        public Query(byte[] data) : this(data == null ? null : new MemoryStream(data, false)) { }

        /// <summary>
        /// Creates a query object from Expression.
        /// </summary>
        /// <param name="query">The query expression</param>
        public Query(Expression query) : this(query, (IEnumerable<SortField>)null) { }

        /// <summary>
        /// Creates a query object from Expression and specified sorting.
        /// </summary>
        /// <param name="query">The query expression</param>
        /// <param name="order">The sorting axis and direction</param>
        public Query(Expression query, IEnumerable<SortField> order)
        {
            Expression = query;
            // A null order leaves SortOrder null rather than empty; otherwise the items are copied
            // into a new list.
            if (order != null)
            {
                SortOrder = new List<SortField>();
                SortOrder.AddRange(order);
            }
        }

        /// <summary>
        /// Creates a query object from Expression, and paging parameters
        /// </summary>
        /// <param name="query">The query expression</param>
        /// <param name="order">The sorting axis and direction</param>
        /// <param name="paging">The paging parameters (start row index and maximum rows)</param>
        public Query(Expression query, IEnumerable<SortField> order, Paging paging) : this(query, order)
        {
            Paging = paging;
        }

        /// <summary>
        /// Serializes this into byte[]
        /// </summary>
        /// <returns>Serialized query as byte[]</returns>
        public byte[] Serialize()
        {
            // Binds the prefix "q" to the query namespace. ToArray runs after the writer is
            // disposed, so all buffered output has reached the stream.
            XmlSerializer sz = new XmlSerializer(this.GetType());
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            ns.Add("q", ExpressionSerializationFormat.Namespace);
            MemoryStream ms = new MemoryStream();
            using (XmlWriter w = XmlWriter.Create(ms, s_settings))
            {
                sz.Serialize(w, this, ns);
            }
            return ms.ToArray();
        }

        public override string ToString()
        {
            // Sort fields are joined by commas; missing parts print as empty text, because
            // string.Format writes null arguments that way.
            string sorts = null;
            if (SortOrder != null)
            {
                string[] items = new string[SortOrder.Count];
                for (int i = 0; i < items.Length; ++i)
                    items[i] = SortOrder[i].ToString();
                sorts = string.Join(",", items);
            }
            return string.Format("Expr={0}, Sort={1}, Paging={2}", Expression, sorts, Paging);

        }

    }

}
