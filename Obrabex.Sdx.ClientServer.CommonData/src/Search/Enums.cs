/*
 * Two serializable enums share one XML namespace: Operator is mapped as an XML type, SortDirection
 * as an XML root element.
 */
namespace Obrabex.Sdx.ClientServer.CommonData.Search {
    [System.Serializable()]
    [System.Xml.Serialization.XmlTypeAttribute(TypeName = "Operator", Namespace = "http://queryexpr.example/namespace/queryexpr/1")]
    public enum Operator {
        Or,
        And,
        Not,
    }

    [System.Serializable()]
    [System.Xml.Serialization.XmlRootAttribute(ElementName = "SortDirection", Namespace = "http://queryexpr.example/namespace/queryexpr/1")]
    public enum SortDirection {
        /// <summary>
        /// Being first, NoSort is value zero and so the default.
        /// </summary>
        NoSort,
        Ascending,
        Descending,
    }
}
