/*
 * Answers whether a tag, and an attribute on that tag, may be kept. A tag passes only when it is a
 * key of the map the list was built from. The map's default comparer is case-sensitive, so a tag
 * such as "DIV" passes only if the caller lowercases it first. An attribute passes when it is in
 * its tag's own set or in the common list, but only on a tag that passes.
 */
using System.Collections.Generic;

namespace Obrabex.Mobile.Services
{
    /// <summary>
    /// The tags, and for each tag the attributes, that the <see cref="SanitizerServices"/> keeps.
    /// Scripts, frames, forms, embedded objects and event handler attributes are not on it.
    /// </summary>
    public class WhiteList : IWhiteList
    {
        /// <summary>
        /// Accepted on every listed tag in addition to the tag's own attributes.
        /// </summary>
        private static readonly string[] s_commonAttributes =
        {
            "style", "class", "id", "title", "dir", "lang", "align", "valign", "width", "height",
            "bgcolor", "color", "border", "background"
        };

        /// <summary>
        /// Default map of tags for mail bodies. An empty array means the tag takes the common
        /// attributes only.
        /// </summary>
        private static readonly Dictionary<string, string[]> s_defaultTags = new Dictionary<string, string[]>
        {
            { "html", new string[0] }, { "head", new string[0] }, { "body", new[] { "text", "link", "vlink", "alink" } },
            { "title", new string[0] }, { "style", new[] { "type", "media" } },
            { "div", new string[0] }, { "span", new string[0] }, { "p", new string[0] }, { "br", new[] { "clear" } },
            { "hr", new[] { "size", "noshade" } }, { "pre", new string[0] }, { "blockquote", new[] { "cite", "type" } },
            { "a", new[] { "href", "name", "target" } }, { "img", new[] { "src", "alt", "hspace", "vspace" } },
            { "b", new string[0] }, { "i", new string[0] }, { "u", new string[0] }, { "s", new string[0] },
            { "strike", new string[0] }, { "strong", new string[0] }, { "em", new string[0] }, { "small", new string[0] },
            { "big", new string[0] }, { "sub", new string[0] }, { "sup", new string[0] }, { "code", new string[0] },
            { "cite", new string[0] }, { "abbr", new string[0] }, { "address", new string[0] }, { "center", new string[0] },
            { "font", new[] { "face", "size" } },
            { "h1", new string[0] }, { "h2", new string[0] }, { "h3", new string[0] }, { "h4", new string[0] },
            { "h5", new string[0] }, { "h6", new string[0] },
            { "ul", new[] { "type" } }, { "ol", new[] { "type", "start" } }, { "li", new[] { "type", "value" } },
            { "dl", new string[0] }, { "dt", new string[0] }, { "dd", new string[0] },
            { "table", new[] { "cellpadding", "cellspacing", "summary" } }, { "caption", new string[0] },
            { "thead", new string[0] }, { "tbody", new string[0] }, { "tfoot", new string[0] }, { "tr", new string[0] },
            { "td", new[] { "colspan", "rowspan", "nowrap" } }, { "th", new[] { "colspan", "rowspan", "nowrap", "scope" } },
            { "col", new[] { "span" } }, { "colgroup", new[] { "span" } }
        };

        /// <summary>
        /// One HashSet per tag, copied from the input, so lookups are quick and later changes to
        /// the caller's arrays have no effect.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _tags = new Dictionary<string, HashSet<string>>();

        private WhiteList(IDictionary<string, string[]> tags)
        {
            // Duplicate attributes given for one tag collapse into one entry.
            foreach (var tag in tags)
                _tags[tag.Key] = new HashSet<string>(tag.Value);
        }

        /// <summary>
        /// Creates a whitelist of the given tags with their attributes (besides the common ones);
        /// null gives the default list for mail bodies.
        /// </summary>
        public static IWhiteList Create(IDictionary<string, string[]> tags)
        {
            // Only null falls back to the defaults. An empty dictionary gives a list that keeps no
            // tag at all.
            return new WhiteList(tags ?? s_defaultTags);
        }

        public bool IsValidTag(string tag)
        {
            return _tags.ContainsKey(tag);
        }

        public bool IsValidAttribute(string tag, string attribute)
        {
            // Examples: ("a", "href") passes through the tag's own set, ("a", "style") passes
            // through the common list, and ("script", "style") fails because the tag is missing.
            // String matching is ordinal.
            return _tags.TryGetValue(tag, out var attributes)
                && (attributes.Contains(attribute) || System.Array.IndexOf(s_commonAttributes, attribute) >= 0);
        }
    }
}
