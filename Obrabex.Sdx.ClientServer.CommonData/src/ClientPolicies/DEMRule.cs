/*
 * Defines a serializable rule that pairs a condition expression with a set of action flags, plus
 * small data carriers used with it. The rule's enum-valued settings are stored as strings for XML,
 * and typed properties convert them on every read and write. The ShouldSerialize methods keep
 * unknown type filters out of the XML. ToString renders the rule as readable pseudo-script: the
 * condition, then a Where block with per-mechanism actions, then message-level actions, and
 * finally Stop. CapturedMatch.Merge combines two arrays of match records, grouping them by node id
 * and file name.
 */
using Obrabex.Sdx.ClientServer.CommonData.Search;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://policies.example/namespace/clientpolicies/1")]
    public sealed class DEMRule : GeneratedByServerPolicies
    {
        /// <summary>
        /// String constants naming the fields a condition can refer to; nothing in this class reads
        /// them.
        /// </summary>
        public const string FieldApplication = "Application";
        public const string FieldProduct = "Product";
        public const string FieldEngineVersion = "EngineVersion";
        public const string FieldEnvironmentFlags = "EnvironmentFlags";
        public const string FieldSubject = "Subject";
        public const string FieldFrom = "From";
        public const string FieldBody = "Body";
        public const string FieldLastBody = "LastBody";
        public const string FieldContentsSizeKb = "ContentsSizeKb";
        public const string FieldRecipientAny = "RecipientAny";
        public const string FieldRecipientAll = "RecipientAll";
        public const string FieldRecipientCount = "RecipientCount";
        public const string FieldRecipientSubset = "RecipientSubset";

        public const string FieldRecipientAnyIn = "RecipientAnyIn";
        public const string FieldRecipientAnyOut = "RecipientAnyOut";

        public const string FieldRecipientOverlap = "RecipientOverlap";

        public const string FieldRecipientSuperset = "RecipientSuperset";
        public const string FieldRecipientDomainAnyIn = "RecipientDomainAnyIn";
        public const string FieldRecipientDomainAnyOut = "RecipientDomainAnyOut";
        public const string FieldRecipientDomainSubset = "RecipientDomainSubset";
        public const string FieldRecipientDomainOverlap = "RecipientDomainOverlap";
        public const string FieldRecipientDomainSuperset = "RecipientDomainSuperset";

        /// <summary>
        /// The values of these prefix constants end in a colon, unlike the whole field names above.
        /// </summary>
        public const string FieldRecipientOverlapPrefix = "RecipientOverlap:";

        public const string FieldRecipientDomainOverlapPrefix = "RecipientDomainOverlap:";

        public const string FieldRecipientInPrefix = "RecipientIn:";
        public const string FieldRecipientDomainInPrefix = "RecipientDomainIn:";

        public const string FieldRecipientOutPrefix = "RecipientOut:";
        public const string FieldRecipientDomainOutPrefix = "RecipientDomainOut:";

        public const string FieldHasRestrictions = "HasRestrictions";
        public const string FieldSecurityLabelId = "SecurityLabelId";
        public const string FieldMessageText = "MessageText";
        public const string FieldMimeHeaders = "MimeHeaders";
        public const string FieldFileAny = "FileAny";
        public const string FieldOriginAny = "OriginAny";
        public const string FieldFileAll = "FileAll";
        public const string FieldOriginAll = "OriginAll";
        /// <summary>
        /// The value here is "SelectedId" and the next is "SelectedType", so the strings do not
        /// contain the DEM of the constant names.
        /// </summary>
        public const string FieldSelectedDEMId = "SelectedId";
        public const string FieldSelectedDEMType = "SelectedType";
        public const string FieldFileScoreMax = "FileScoreMax";
        public const string FieldFileScoreMin = "FileScoreMin";
        public const string FieldFileCount = "FileCount";

        public const string FieldFileAllScorePrefix = "FileAllScore:";
        public const string FieldFileAnyScorePrefix = "FileAnyScore:";
        public const string FieldFileCountScorePrefix = "FileCountScore:";

        public const string FieldFileAllCategoriesPrefix = "FileAllCategories:";
        public const string FieldFileAnyCategoriesPrefix = "FileAnyCategories:";
        public const string FieldFileCountCategoriesPrefix = "FileCountCategories:";

        public const string FieldFileAllKeywordsPrefix = "FileAllKeywords:";
        public const string FieldFileAnyKeywordsPrefix = "FileAnyKeywords:";
        public const string FieldFileCountKeywordsPrefix = "FileCountKeywords:";
        public const string FieldTagAny = "TagAny";
        public const string FieldKeywordAny = "KeywordAny";
        public const string FieldLucenePrefix = "Lucene:";
        public const string FieldLuceneIPrefix = "LuceneI:";
        public const string FieldIsVisibleTypePrefix = "IsVisibleType:";
        public const string FieldIsEnabledTypePrefix = "IsEnabledType:";
        public const string FieldIsVisibleIdPrefix = "IsVisibleId:";
        public const string FieldIsEnabledIdPrefix = "IsEnabledId:";
        public const string FieldIsTemplatePrefix = "IsTemplate:";
        public const string FieldTemplatePrefix = "Template:";

        /// <summary>
        /// Condition printed by ToString as an "If" line, but only when it is non-null and its Data
        /// has at least one entry.
        /// </summary>
        public Expression Rule;
        /// <summary>
        /// Serialized form of Action. The typed property reads and writes this string, so this
        /// string is the only copy of the action that reaches XML.
        /// </summary>
        [DefaultValue(null)]
        [XmlElement("Action")]
        public string Str_Action;
        /// <summary>
        /// Serialized form of TypeMatch. ShouldSerializeStr_TypeMatch leaves it out of the XML when
        /// it converts to Unknown.
        /// </summary>
        [DefaultValue(null)]
        [XmlElement("TypeMatch")]
        public string Str_TypeMatch;
        /// <summary>
        /// Serialized form of TypeMatchNot, omitted from the XML on the same Unknown rule as
        /// Str_TypeMatch.
        /// </summary>
        [DefaultValue(null)]
        [XmlElement("TypeMatchNot")]
        public string Str_TypeMatchNot;

        /// <summary>
        /// Printed as a "dem.Id ~" test with single quotes doubled. Null means no id test, but an
        /// empty string still adds one.
        /// </summary>
        public string IdPattern;
        /// <summary>
        /// Printed as a negated id test. Like IdPattern, only null removes it.
        /// </summary>
        public string IdPatternNot;
        public string TooltipText;
        public string DescriptionText;
        public string SecurityLabelId;
        public string MessageText;

        // Optionals
        public string DeleteTagWildcard;
        /// <summary>
        /// This and the following optional texts are printed by ToString only when the matching
        /// DEMRuleAction flag is set in Action.
        /// </summary>
        public string SetTagText;
        public string RequestTagText;
        public RequestTagOption[] RequestTagOptions;
        public string RequestLabelText;
        /// <summary>
        /// Printed verbatim inside single quotes, with no quote doubling.
        /// </summary>
        public string RecipientAddresses;
        public string Categories;

        /// <summary>
        /// Written as the XML attribute "id" rather than as an element.
        /// </summary>
        [System.Xml.Serialization.XmlAttribute("id")]
        public string Id;
        [System.Xml.Serialization.XmlAttribute("ruleDescription")]
        public string RuleDescription;

        [XmlIgnore]
        public DEMRuleAction Action
        {
            // Converts Str_Action on each read through XmlConversionHelper, passing
            // DEMRuleAction.Ignore as the default argument.
            get { return XmlConversionHelper.Convert(Str_Action, false, DEMRuleAction.Ignore); }
            set
            {
                // Writing the property replaces Str_Action, keeping the string and the flags in
                // step.
                Str_Action = XmlConversionHelper.ToString((DEMRuleAction)value);
            }
        }
        [XmlIgnore]
        public DEMType TypeMatch
        {
            // Converts Str_TypeMatch on each read, with DEMType.Unknown as the default argument.
            get { return XmlConversionHelper.Convert<DEMType>(Str_TypeMatch, false, DEMType.Unknown); }
            set
            {
                Str_TypeMatch = XmlConversionHelper.ToString((DEMType)value);
            }
        }
        [XmlIgnore]
        public DEMType TypeMatchNot
        {
            get { return XmlConversionHelper.Convert<DEMType>(Str_TypeMatchNot, false, DEMType.Unknown); }
            set
            {
                Str_TypeMatchNot = XmlConversionHelper.ToString((DEMType)value);
            }
        }
        /// <summary>
        /// XmlSerializer calls ShouldSerialize plus a member name to decide whether to write that
        /// member. Here an Unknown type filter is dropped from the output.
        /// </summary>
        public Boolean ShouldSerializeStr_TypeMatch()
        {
            return TypeMatch != DEMType.Unknown;
        }
        public Boolean ShouldSerializeStr_TypeMatchNot()
        {
            return TypeMatchNot != DEMType.Unknown;
        }

        public static string MForMarkdown(string input)
        {
            if (string.IsNullOrEmpty(input))
                return input;
            return input.Replace("\u200B", "Ⓜ");
        }

        /// <summary>
        /// Builds on the base text. The condition line comes first, then the Where block, then the
        /// label, message, tag, recipient and category lines, and Stop last. That fixed order is
        /// the order of the output lines.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder(base.ToString());
            DEMRule c = this;
            if (c.Rule != null && c.Rule.Data.Count > 0)
                sb.AppendLine("If " + c.Rule?.ToString());

            DEMRuleAction action = c.Action;
            // SetLabel and SetMessage are masked out here because they are printed later at rule
            // level, so those two flags alone never produce a Where block.
            DEMRuleAction shown = action & ~(DEMRuleAction.SetLabel | DEMRuleAction.SetMessage);

            if (shown != DEMRuleAction.Ignore)
            {
                // Description and tooltip are handled before the other flags, so their lines
                // always precede Enable, Recommended, Select and the rest.
                DEMRuleAction more = shown & ~(DEMRuleAction.SetDescription | DEMRuleAction.SetTooltip);
                StringBuilder actions = new StringBuilder();
                if ((shown & DEMRuleAction.SetDescription) == DEMRuleAction.SetDescription)
                {
                    // Double quotes are doubled inside the double-quoted text: He said "hi" is
                    // printed as He said ""hi"".
                    actions.AppendLine("\t\tdem.Description=\"" + (c.DescriptionText ?? string.Empty).Replace("\"", "\"\"") + "\"");
                }
                if ((shown & DEMRuleAction.SetTooltip) == DEMRuleAction.SetTooltip)
                {
                    actions.AppendLine("\t\tdem.ToolTip=\"" + (c.TooltipText ?? string.Empty).Replace("\"", "\"\"") + "\"");
                }
                if (more != DEMRuleAction.Ignore)
                {
                    if ((more & DEMRuleAction.Enable) == DEMRuleAction.Enable)
                    {
                        actions.AppendLine("\t\tdem.Enable=true");
                    }
                    if ((more & DEMRuleAction.Disable) == DEMRuleAction.Disable)
                    {
                        actions.AppendLine("\t\tdem.Enable=false");
                    }
                    if ((more & DEMRuleAction.Recommend) == DEMRuleAction.Recommend)
                    {
                        actions.AppendLine("\t\tdem.Recommended=true");
                    }
                    if ((more & DEMRuleAction.ClearRecommend) == DEMRuleAction.ClearRecommend)
                    {
                        actions.AppendLine("\t\tdem.Recommended=false");
                    }
                    if ((more & DEMRuleAction.Select) == DEMRuleAction.Select)
                    {
                        actions.AppendLine("\t\tSelect(dem)");
                    }
                    if ((more & DEMRuleAction.SkipWizard) == DEMRuleAction.SkipWizard)
                    {
                        actions.AppendLine("\t\tdem.SkipWizard=true");
                    }
                    if ((more & DEMRuleAction.Hide) == DEMRuleAction.Hide)
                    {
                        actions.AppendLine("\t\tdem.Visible=false");
                    }
                }
                // Joins the type and id tests with " && ". For example, TypeMatch X with IdPattern
                // a'b gives "dem.Type == X &&  dem.Id ~ 'a''b'", with a double space because the
                // id test starts with its own space.
                StringBuilder where = new StringBuilder();
                if (c.TypeMatch != DEMType.Unknown)
                {
                    where.Append("dem.Type == " + c.TypeMatch.ToString());
                }
                if (c.TypeMatchNot != DEMType.Unknown)
                {
                    if (where.Length > 0)
                        where.Append(" && ");
                    where.Append("dem.Type != " + c.TypeMatchNot.ToString());
                }
                if (c.IdPattern != null)
                {
                    if (where.Length > 0)
                        where.Append(" && ");
                    where.Append(" dem.Id ~ '" + c.IdPattern.Replace("'", "''") + "'");
                }
                if (c.IdPatternNot != null)
                {
                    if (where.Length > 0)
                        where.Append(" && ");
                    where.Append("!( dem.Id ~ '" + c.IdPatternNot.Replace("'", "''") + "')");
                }

                // With tests present, the Where line is printed even when no action lines follow.
                // With no tests but some actions, the condition becomes "true". With neither,
                // nothing is printed.
                if (where.Length > 0)
                {
                    sb.AppendLine("\tWhere ( " + where.ToString() + " )");
                    sb.Append(actions.ToString());
                }
                else if (actions.Length > 0)
                {
                    sb.AppendLine("\tWhere ( true )");
                    sb.Append(actions);
                }
            }
            // The rule-level lines use a single tab and are printed whether or not a Where block
            // was written.
            if ((action & DEMRuleAction.SetLabel) == DEMRuleAction.SetLabel)
                sb.AppendLine("\tSecurityLabelId='" + (c.SecurityLabelId ?? string.Empty).Replace("'", "''") + "'");
            // The message first goes through MForMarkdown, then its single quotes are doubled.
            if ((action & DEMRuleAction.SetMessage) == DEMRuleAction.SetMessage)
                sb.AppendLine("\tMessageText='" + MForMarkdown(c.MessageText ?? string.Empty).Replace("'", "''") + "'");
            if ((action & DEMRuleAction.DeleteTag) == DEMRuleAction.DeleteTag)
            {
                // AppendFormat adds no line break, so AppendLine ends the line.
                sb.AppendFormat("\tDeleteTag('{0}')", (DeleteTagWildcard ?? string.Empty).Replace("'", "''"));
                sb.AppendLine();
            }
            if ((action & DEMRuleAction.SetTag) == DEMRuleAction.SetTag)
            {
                sb.AppendFormat("\tSetTag('{0}')", (SetTagText ?? string.Empty).Replace("'", "''"));
                sb.AppendLine();
            }
            if ((action & DEMRuleAction.RequestTag) == DEMRuleAction.RequestTag)
            {
                // Carriage returns are dropped and line feeds become a literal backslash-n,
                // keeping the call on one line. For example, "a\r\nb" is printed as a\nb.
                sb.AppendFormat("\tRequestTag('{0}')", MForMarkdown(RequestTagText ?? string.Empty).Replace("'", "''").Replace("\r", "").Replace("\n", @"\n"));
                sb.AppendLine();
            }
            if ((action & DEMRuleAction.RequestLabel) == DEMRuleAction.RequestLabel)
            {
                sb.AppendFormat("\tRequestLabel('{0}')", MForMarkdown(RequestLabelText ?? string.Empty).Replace("'", "''"));
                sb.AppendLine();
            }
            if ((action & DEMRuleAction.AddRecipients) == DEMRuleAction.AddRecipients)
            {
                sb.AppendFormat("\tAddRecipients('{0}')", (RecipientAddresses ?? string.Empty));
                sb.AppendLine();
            }
            // Categories are printed only together with SetMessage, RequestLabel or RequestTag,
            // and only when the text is non-empty.
            if (((action & DEMRuleAction.SetMessage) == DEMRuleAction.SetMessage) || ((action & DEMRuleAction.RequestLabel) == DEMRuleAction.RequestLabel) || ((action & DEMRuleAction.RequestTag) == DEMRuleAction.RequestTag))
            {
                if (!string.IsNullOrEmpty(Categories))
                {
                    sb.AppendFormat("\tCategories('{0}')", (Categories ?? string.Empty));
                    sb.AppendLine();
                }
            }
            if ((action & DEMRuleAction.Stop) == DEMRuleAction.Stop)
                sb.AppendLine("\tStop processing other rules");
            return sb.ToString();
        }
    }

    /// <summary>
    /// Pairs a mechanism with its selected, enabled and recommended flags. There is no logic; it
    /// only holds state.
    /// </summary>
    [Serializable]
    public class ActiveDEMElement
    {
        public DataExchangeMechanism Mechanism;
        public Boolean Selected;
        public Boolean Enabled;
        public Boolean Recommended;
    }

    [Serializable]

    public class RequestTagDetails
    {
        public string TagName;
        public string Title;
        public string Question;
        public string ValidationPattern;
        public string DefaultAnswer;
        public string Hint;
        public RequestTagOption[] Options;

        /// <summary>
        /// True only when there is exactly one option, TagName is non-empty and Question holds
        /// non-whitespace text. Two options, or a blank question, make it false.
        /// </summary>
        public Boolean IsConfirmation
        {
            get { return (Options != null && Options.Length == 1 && string.IsNullOrEmpty(TagName) == false && string.IsNullOrWhiteSpace(Question) == false); }
        }
    }

    [Serializable]
    public class RequestSecurityLabelDetails
    {
        public string Title;
        public string Subtitle;
        public string[] SecurityLabelIds;
        public int SelectedIndex;
    }

    [Serializable]
    public class CapturedMatch
    {
        /// <summary>
        /// Null inputs short-circuit: if m1 is null, m2 is returned as is, and if m2 is null, m1 is
        /// returned, so two nulls give null. Otherwise rows from both arrays, including duplicates
        /// within one array, are grouped by the pair (NodeId, Filename). Filename is compared with
        /// the default case-sensitive string equality. Match keys are compared ignoring case, and
        /// their values are unioned case-sensitively. For example, (1, "a.txt", K:[x]) and (1,
        /// "a.txt", k:[x, y]) merge into one row with K:[x, y].
        /// </summary>
        public static  CapturedMatch[] Merge(CapturedMatch[] m1, CapturedMatch[] m2)
        {
            if (m1 == null)
                return m2;
            if (m2 == null)
                return m1;
            Dictionary< Tuple<uint,string>, Dictionary<string, HashSet<string>>> m = new Dictionary<Tuple<uint,string>, Dictionary<string, HashSet<string>>>();
            foreach (var o in new CapturedMatch[][] { m1, m2})
            {
                foreach (var row in o)
                {
                    Tuple<uint, string> nrow = new Tuple<uint, string>(row.NodeId, row.Filename);
                    Dictionary<string, HashSet<string>> orow;
                    if (!m.TryGetValue(nrow, out orow))
                        m[nrow] = orow = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kv in row.Matches)
                    {
                        HashSet<string> matches;
                        if (!orow.TryGetValue(kv.Key, out matches))
                            orow[kv.Key] = matches = new HashSet<string>();
                        // A null value list still creates its key, so the key appears in the
                        // result with an empty array.
                        if (kv.Value != null)
                            matches.UnionWith(kv.Value);
                    }
                }
            }
            // Rebuilds each group as a new CapturedMatch whose dictionary again ignores key case.
            // The order of rows and of values inside each array follows dictionary and set
            // enumeration, not the input order.
            return (from x in m select new CapturedMatch { NodeId = x.Key.Item1, Filename = x.Key.Item2,Matches = (from v in x.Value select new { v.Key, v.Value }).ToDictionary(v => v.Key, v => v.Value.ToArray(), StringComparer.OrdinalIgnoreCase) }).ToArray();
        }
        public uint NodeId;
        public string Filename;
        /// <summary>
        /// Keys ignore case from construction onward, which Merge relies on when it reads
        /// row.Matches.
        /// </summary>
        public Dictionary<string, string[]> Matches = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
    }
}
