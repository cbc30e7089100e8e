using System;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    /// <summary>
    /// Represents a single DLP response rule.
    /// </summary>
    [Serializable]
    [XmlType(Namespace = "http://policies.example/namespace/clientpolicies/1")]
    public class ScoreRule : GeneratedByServerPolicies
    {
        /// <summary>
        /// File name filter.
        /// </summary>
        [XmlAttribute("file")]
        public string FileRegexp;

        /// <summary>
        /// Current score range.
        /// </summary>
        [XmlAttribute("scoreRange")]
        public string ScoreRange;

        /// <summary>
        /// Current size range.
        /// </summary>
        [XmlAttribute("sizeRange")]
        public string SizeRange;

        /// <summary>
        /// Engine to execute on match.
        /// </summary>
        [XmlAttribute("engine")]
        public string Engine;

        /// <summary>
        /// Hint for engine. Something that is specific for a particular engine.
        /// </summary>
        [XmlAttribute("hint")]
        public string Hint;

        /// <summary>
        /// Action to execute on a match.
        /// </summary>
        [XmlAttribute("onMatch")]
        public string OnMatch;

        /// <summary>
        /// Action to execute on non-match.
        /// </summary>
        [XmlAttribute("onNotMatch")]
        public string OnNotMatch;

        /// <summary>
        /// Action to execute on error.
        /// </summary>
        [XmlAttribute("onError")]
        public string OnError;

        /// <summary>
        /// Dictionary category in which to save captured matches
        /// </summary>
        [XmlAttribute("category")]
        public string Category;

        /// <summary>
        /// The value to match. Could be text to match for regexp and text engines or dictionary collection to use by a discovery engine.
        /// </summary>
        [XmlText]
        public string Value;

        public override bool Equals(object obj)
        {
            if (!(obj is ScoreRule cmp)) return false;
            return FileRegexp == cmp.FileRegexp && ScoreRange == cmp.ScoreRange && SizeRange == cmp.SizeRange && Engine == cmp.Engine && Hint == cmp.Hint 
                && OnMatch == cmp.OnMatch && OnNotMatch == cmp.OnNotMatch && OnError == cmp.OnError && Category == cmp.Category && Value == cmp.Value;
        }

        public override int GetHashCode()
        {
            return (this.FileRegexp??string.Empty).GetHashCode() ^ (this.Engine??string.Empty).GetHashCode() ^ (this.Hint??string.Empty).GetHashCode();
        }

        /// <summary>
        /// Short text description of the rule.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            var text = new System.Text.StringBuilder();
            bool hasConditions = false;
            if (!string.IsNullOrEmpty(this.FileRegexp))
            {
                text.Append("If ( ");
                text.Append("file ~ '" + this.FileRegexp + "'");
                hasConditions = true;
            }

            if (!string.IsNullOrEmpty(this.ScoreRange))
            {
                text.Append(hasConditions ? " && " : "If (");
                text.Append("scoreRange=" + this.ScoreRange);
                hasConditions = true;
            }

            if (!string.IsNullOrEmpty(this.SizeRange))
            {
                text.Append(hasConditions ? " && " : "If (");
                text.Append("sizeRange=" + this.SizeRange);
                hasConditions = true;
            }
            if (hasConditions)
            {
                text.AppendLine(" ) ");
            }

            if (string.IsNullOrEmpty(this.Engine))
            {
                if (!string.IsNullOrEmpty(this.OnMatch))
                {
                    text.AppendLine("    do: " + OnMatch);
                }
            }
            else
            {
                string categoryExpr = string.IsNullOrEmpty(this.Category) ? "" : (" ,category='" + this.Category + "'");
                text.AppendLine("  " + this.Engine + "('" + Value + "', hint='" + this.Hint + "'" + categoryExpr + ") => ");
                if (!string.IsNullOrEmpty(this.OnMatch))
                {
                    text.AppendLine("    onMatch   : " + OnMatch);
                }
                if (!string.IsNullOrEmpty(this.OnNotMatch))
                {
                    text.AppendLine("    onNotMatch: " + OnNotMatch);
                }
                if (!string.IsNullOrEmpty(this.OnError))
                {
                    text.AppendLine("    onError   : " + OnError);
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Used by XmlSerializer. Only return true if Hint is not null or empty to improve XML readability.
        /// </summary>
        /// <returns></returns>
        public bool ShouldSerializeHint()
        {
            return !string.IsNullOrEmpty(Hint);
        }
    }
}
