/*
 * Holds a policy as a list of name/value text pairs and reads typed values from it by name.
 * Lookups scan the list and the numeric getters parse the string found. DeepCopy and
 * ExpandTemplate rebuild entries instead of changing existing ones.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    [PolicyType("SettingsPolicy")]
    [XmlRoot(ElementName = "SettingsPolicy", Namespace = "http://sdx.obrabex.com/namespace/clientpolicies/1")]
    public class SettingsPolicy : Policy , IExpandableTemplate
    {
        public SettingsPolicy()
        {
            Parameters = new List<NameValue>();
        }

        public List<NameValue> Parameters { get; set; }

        /// <summary>
        /// Uses a case-sensitive ordinal match, and the first entry wins if a name repeats. Returns
        /// null when the list is null or the name is absent.
        /// </summary>
        public string GetString(string name)
        {
            if (Parameters != null)
            {
                // probably, the list of parameters has 3-4 items, so not much beneficial
                // to build a dictionary for just O(1) lookups.
                var item = Parameters.Find(x => x.Name != null && x.Name.Equals(name));
                if (item != null)
                {
                    return item.Value;
                }
            }
            return null;
        }

        public long? GetLong(string name)
        {
            string text = GetString(name);
            if (text == null)
            {
                return null;
            }
            var ns = System.Globalization.NumberStyles.Integer;
            // Any "x" in the text switches to hex parsing after trimming and dropping a leading
            // 0x, so "0x7fff" gives 32767. Without an "x", the text is parsed as decimal with an
            // optional sign and surrounding spaces, so "ff" fails. Text that doesn't parse yields
            // null, as does a missing name.
            if (text.IndexOf("x", StringComparison.OrdinalIgnoreCase) >= 0) // e.g. 0x7fff2aa1 for HRESULTs
            {
                ns = System.Globalization.NumberStyles.HexNumber;
                text = text.Trim();
                if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                {
                    text = text.Substring(2);
                }
            }
            long res;
            if (!long.TryParse(text, ns, System.Globalization.CultureInfo.InvariantCulture, out res))
            {
                return null;
            }
            return res;
        }

        public int? GetInt(string name)
        {
            long? res = GetLong(name);
            // Narrows GetLong's result with an explicit cast, with no separate range check; null
            // stays null.
            return res == null ? (int?)null : (int)res.Value;
        }

        public void Validate()
        {
        }

        /// <summary>
        /// Builds fresh NameValue objects, so editing the copy's entries leaves this policy
        /// untouched. A null list copies as empty.
        /// </summary>
        public object DeepCopy()
        {
            var copy = new SettingsPolicy();
            if (Parameters != null)
            {
                foreach (var part in Parameters)
                {
                    copy.Parameters.Add(new NameValue {Name = part.Name, Value = part.Value});
                }
            }
            return copy;
        }

        public void ExpandTemplate(IExpandVisitor visitor)
        {
            if (Parameters != null)
            {
                for (int i = 0; i < Parameters.Count; i++)
                {
                    // Only values are expanded. Each entry is replaced rather than modified, so a
                    // NameValue instance referenced elsewhere keeps its old value.
                    Parameters[i] = new NameValue { Name = Parameters[i].Name, Value = visitor.ExpandTemplate(Parameters[i].Value) };
                }
            }
        }
    }

    [Serializable]
    [XmlType(Namespace = "http://sdx.obrabex.com/namespace/clientpolicies/1")]
    public class NameValue
    {
        public string Name;
        public string Value;
    }
}
