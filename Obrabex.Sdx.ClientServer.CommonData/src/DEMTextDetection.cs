/*
 * Classifies an email as DEM text or not and converts HTML to plain text, walking HtmlAgilityPack
 * trees recursively in both cases. GetDEMTextScore tries its tests in a fixed order: attachments,
 * the plain text, the HTML (a header comment, then a processNode walk), and finally a penalty
 * score that starts at 200. The first decisive test returns a fixed code. IsDemTextOnly reads any
 * score of at least 100 as DEM text. The plain-text converter threads line and space state through
 * ref parameters, so each node's output depends on what its siblings and ancestors wrote before
 * it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Obrabex.Sdx.ClientServer.CommonData.Engines;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using HtmlAgilityPack;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public static class DEMTextDetection
    {
        /// <summary>
        /// Depth limit shared by both walks; nodes deeper than 500 levels have their children
        /// skipped, which bounds recursion on deeply nested HTML.
        /// </summary>
        private const int MAX_LEVELS = 500;

        /// <summary>
        /// Starts the walk as if at the start of a line after whitespace, so leading whitespace in
        /// the first text is trimmed; listIndex 0 means list items get bullets until an ol sets
        /// numbering.
        /// </summary>
        private static void convertToPlainText(HtmlNode node, TextWriter outText, int level)
        {
            bool leadingNewline = true;
            int listIndex = 0;
            bool trailingSpace = true;
            bool nodeWasEmpty;
            convertToPlainText(node, outText, level, ref leadingNewline, ref trailingSpace, ref listIndex,
                out nodeWasEmpty);
        }

        /// <summary>
        /// The ref flags are shared across the whole walk: leadingNewline means output ends at a
        /// line start, trailingSpace means it ends in whitespace, and listIndex is the next ol
        /// number, or 0 for bullets. Empty reports whether this node wrote no content.
        /// </summary>
        private static void convertToPlainText(HtmlNode node, TextWriter outText, int level, ref bool leadingNewline,
            ref bool trailingSpace, ref int listIndex, out bool empty)
        {
            empty = false;

            switch (node.NodeType)
            {
                case HtmlNodeType.Comment:
                    // don't output comments
                    break;

                case HtmlNodeType.Document:
                    if (level >= MAX_LEVELS) break;
                    foreach (HtmlNode subnode in node.ChildNodes)
                    {
                        convertToPlainText(subnode, outText, level + 1, ref leadingNewline, ref trailingSpace,
                            ref listIndex, out var subEmpty);
                        empty |= subEmpty;
                    }

                    break;

                case HtmlNodeType.Text:
                    {
                        // Script and style text is code, not readable content, so it is dropped.
                        string parentName = node.ParentNode.Name;
                        if ((parentName == "script") || (parentName == "style"))
                            break;

                        string html = ((HtmlTextNode)node).Text;

                        // strip overlapped content
                        if (HtmlNode.IsOverlappedClosingElement(html)) break;

                        // convert HTML content
                        string text = HtmlEntity.DeEntitize(html);

                        // Whitespace-only text collapses to a single space unless the output
                        // already ends in whitespace, so "a", "   ", "b" yields "a b". A truly
                        // empty string only marks the node empty.
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            if ((!trailingSpace) && (!string.IsNullOrEmpty(text)))
                            {
                                outText.Write(" ");
                                trailingSpace = true;
                            }
                            else
                            {
                                empty = true;
                            }

                            break;
                        }
                        // Drops leading whitespace at a line start or after a space, so "Hello "
                        // followed by "  world" gives "Hello world".
                        if (leadingNewline | trailingSpace) text = text.TrimStart();

                        // The text is not whitespace-only, so it still has a character after
                        // trimming and Last cannot fail.
                        trailingSpace = char.IsWhiteSpace(text.Last());
                        outText.Write(text);
                        leadingNewline = text.EndsWith("\n");
                    }

                    break;

                case HtmlNodeType.Element:
                    {
                        string endElementString = null;
                        bool isInline = false;
                        bool listItem = false;

                        switch (node.Name)
                        {
                            // These elements and everything inside them are left out entirely,
                            // with no end string.
                            case "nav":
                            case "title":
                                return;

                            // A line break is written and the element returns at once; its
                            // children are not visited.
                            case "br":
                                outText.Write("\r\n");
                                return;

                            // These elements set isInline, which below puts them on their own line
                            // before and after their content.
                            case "h1":
                            case "h2":
                            case "h3":
                            case "h4":
                            case "h5":
                            case "h6":
                            case "pre":
                            case "header":
                            case "footer":
                            case "address":
                            case "main":
                            case "div":
                            case "table":
                            case "tr":
                            case "dl":
                            case "dt":
                            case "dd":
                                isInline = true;
                                break;
                            // A paragraph also sets listItem, which adds a second line break on
                            // each side and so surrounds it with blank lines.
                            case "p":
                                isInline = true;
                                listItem = true;
                                break;


                            // Cells end in a tab so that a row reads as tab-separated columns.
                            case "td":
                            case "th":
                                endElementString = "\t";
                                break;

                            // The link target follows the link text in angle brackets, and
                            // clearing both flags keeps the link text from being trimmed. For
                            // example, <a href=" x ">go</a> writes "go<x>".
                            case "a":
                                if (node.Attributes.Contains("href"))
                                {
                                    string href = node.Attributes["href"].Value.Trim();
                                    if (!string.IsNullOrWhiteSpace(href)) endElementString = "<" + href + ">";
                                }

                                leadingNewline = false;
                                trailingSpace = false;
                                break;

                            // Each item starts on a fresh line with "N.\t" inside an ol, where the
                            // number advances per item, or "*\t" otherwise.
                            case "li":
                                if (!leadingNewline) outText.Write("\r\n");
                                leadingNewline = true;
                                if (listIndex > 0)
                                {
                                    outText.Write("{0}.\t", listIndex++);
                                }
                                else
                                {
                                    outText.Write("*\t");
                                }

                                break;


                            // Numbering starts at 1 for the items that follow; ul sets 0 to switch
                            // back to bullets.
                            case "ol":
                                listIndex = 1;
                                isInline = true;
                                listItem = true;
                                break;


                            case "ul":
                                listIndex = 0;
                                isInline = true;
                                listItem = true;
                                break;

                            // Alt text opens a bracket that the end string closes after any
                            // children.
                            case "img":
                                if (node.Attributes.Contains("alt"))
                                {
                                    outText.Write("[" + node.Attributes["alt"].Value);
                                    endElementString = "]";
                                    leadingNewline = false;
                                    trailingSpace = false;
                                }

                                if (node.Attributes.Contains("src"))
                                {
                                    // Message-part, content-id and inline png, jpeg and gif
                                    // sources are skipped; any other source is written in angle
                                    // brackets followed by a space.
                                    string src = node.Attributes["src"].Value ?? "";
                                    // do not generate SAPI urls, and don't output embedded images
                                    if (!(src.StartsWith("mid:", StringComparison.OrdinalIgnoreCase)
                                          || src.StartsWith("cid:", StringComparison.OrdinalIgnoreCase)
                                          || src.StartsWith("data:image/png", StringComparison.OrdinalIgnoreCase)
                                          || src.StartsWith("data:image/jpeg", StringComparison.OrdinalIgnoreCase)
                                          || src.StartsWith("data:image/gif", StringComparison.OrdinalIgnoreCase)))
                                    {
                                        outText.Write("<" + node.Attributes["src"].Value + "> ");
                                        leadingNewline = false;
                                        trailingSpace = true;
                                    }
                                }

                                break;
                        }

                        // don't output empty tags but we still output an endElement,
                        // since some end tags have start text, e.g. TD and TH tags.
                        if (!node.HasChildNodes)
                        {
                            empty = true;
                        }
                        else if (level < MAX_LEVELS)
                        {
                            // A block element starts on a new line, with an extra break for
                            // listItem elements.
                            if (isInline)
                            {
                                if (!leadingNewline)
                                {
                                    outText.Write("\r\n");
                                    leadingNewline = true;
                                }
                                trailingSpace = true;
                                if (listItem) outText.Write("\r\n");
                            }

                            // The element stays empty only if every child was empty.
                            empty = true;
                            foreach (HtmlNode subNode in node.ChildNodes)
                            {
                                convertToPlainText(subNode, outText, level + 1, ref leadingNewline,
                                    ref trailingSpace, ref listIndex, out var subEmpty);
                                empty &= subEmpty;
                            }
                        }

                        // Writing a null end string to the TextWriter writes nothing, so elements
                        // without one need no check.
                        outText.Write(endElementString);
                        if (trailingSpace && !string.IsNullOrWhiteSpace(endElementString)) outText.Write(" ");

                        // Empty elements skip the closing line break, so blank blocks do not stack
                        // up empty lines.
                        if (empty) return;

                        if (isInline)
                        {
                            if (!leadingNewline)
                            {
                                outText.Write("\r\n");
                                leadingNewline = true;
                            }
                            trailingSpace = true;
                            if (listItem) outText.Write("\r\n");
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns null for null input; otherwise returns, as a string, the region that
        /// RegexEngine.LastBody picks from the whole text.
        /// </summary>
        public static string LastBody(string plaintText)
        {
            if (plaintText == null) return null;
            var region = RegexEngine.LastBody(new TextRegion(plaintText));
            return region.ToString();
        }

        /// <summary>
        /// Parses the HTML and walks it from the document node at level 0, collecting the output in
        /// memory.
        /// </summary>
        public static string ConvertToPlainText(string html)
        {
            HtmlDocument htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(html);
            using (var sw = new StringWriter())
            {
                convertToPlainText(htmlDoc.DocumentNode, sw, 0);
                return sw.ToString();
            }
        }

        /// <summary>
        /// Scores 101, 103, 104 and any remaining penalty score of 100 or more count as DEM text.
        /// Negative codes, low penalty scores and any exception give false.
        /// </summary>
        public static bool IsDemTextOnly(IDEMTextDetectionMessageInfo message)
        {
            try
            {
                return GetDEMTextScore(message) >= 100;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Return codes: -1 for a disallowed attachment, 101 for a plain-text marker, -2 for a
        /// greeting word, 104 for the header comment, 103 or -3 from the HTML walk, otherwise 200
        /// minus penalties.
        /// </summary>
        public static int GetDEMTextScore(IDEMTextDetectionMessageInfo message)
        {
            // Make switch-y attachments like .switch, .png etc not cause things to fall through
            var attachmentFilenames = message.GetAttachmentFilenames();
            // Every attachment must be blank or end with a listed suffix. For example,
            // "image001.png" passes but "report.pdf" returns -1 at once.
            if (attachmentFilenames != null)
            {
                string[] switchExtensions = { ".switch", ".jpg", ".png", ".gif", ".htm", "winmail.dat" };
                foreach (var attachmentFilename in attachmentFilenames)
                {
                    if (string.IsNullOrWhiteSpace(attachmentFilename))
                        continue;
                    if (switchExtensions.Any(e => attachmentFilename.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
                        continue;
                    return -1;
                }
            }

            var plain = message.GetPlainText();

            if (plain != null)
            {
                // The patterns are anchored at the start, so surrounding whitespace is trimmed
                // first.
                plain = plain.Trim();
                // Switch-specific hack for DEM content that only consists of SWITCH links, e.g.
                //   [(message has been sent to [blah] )Switch]
                //   [(file has been sent to [blah] )Switch]
                //   and when changed to Obrabex:
                //   [(message has been sent to [blah]) Obrabex]
                //   [(file has been sent to [blah]) Obrabex]
                // Also handle the hideous eSPIM message
                if (Regex.IsMatch(plain, @"^((\[\s*http[\s\w- ./?%&:=]*?\])|\w|\s)+(email|message|file) has been sent to(\w|\s|,|;)+?Obrabex")
                    || (plain.ToLower().StartsWith("[http://switch-image-hosting"))
                    || (plain.ToLower().StartsWith("[http://espim.")))
                    return 101;

                // A greeting or sign-off found anywhere as a whole word, ignoring case, suggests
                // text written by a person. For example, "ok, thanks" returns -2.
                foreach (string safeWord in new string[] { "Cheers", "Thanks", "Thank you", "Regards", "truly", "Morning", "Afternoon", "Evening", "Hello", "Dear" })
                {
                    if (Regex.IsMatch(plain, @"\b" + Regex.Escape(safeWord) + @"\b", RegexOptions.IgnoreCase))
                    {
                        return -2;
                    }
                }
            }

            var html = message.GetHtml();

            if (html != null)
            {
                // Because the pattern is not anchored and \s* can match nothing, this matches the
                // header comment anywhere in the HTML.
                if (Regex.IsMatch(html, @"\s*" + Regex.Escape(HeaderHelper.START_COMMENT_HTML)))
                    return 104;

                // Only a decisive walk returns here; a parse failure is swallowed and, like an
                // undecided walk, falls through to the penalty score.
                try
                {
                    HtmlDocument htmlDoc = new HtmlDocument();
                    htmlDoc.LoadHtml(html);
                    NodeState state = new NodeState();
                    if (processNode(htmlDoc.DocumentNode, state))
                        return state.IsDEMText ? 103 : -3;
                }
                catch
                {
                }
            }

            // This algorithm is a bit harsh (maybe?) but safety first - every 
            // suspicious feature will make it less likely classified as DEM text

            int score = 200;

            // FW: is a forward - 
            if (Regex.IsMatch(message.GetSubject() ?? string.Empty, @"\bFW:", RegexOptions.IgnoreCase))
                score -= 80;

            if (plain != null)
            {
                // Each header-like pattern costs 55 at most once, however often it appears.
                foreach (var regex in new[]
                {
                    // Check for SMTP headers
                    @"\bSubject:", @"\bTo:", @"\bCc:", @"\bFrom:", @"\bwrote\b", @"\bDate:"
                })
                {
                    if (Regex.IsMatch(plain, regex))
                        score -= 55;
                }
            }
            // Example: with no forward prefix in the subject, a single "From:" gives 145, still
            // DEM text, while "From:" and "To:" give 90. A subject with "FW:" plus one header
            // pattern gives 65.
            return score;
        }

        /// <summary>
        /// TagNo counts layout elements seen before any content and is pushed far negative after a
        /// cover element. IsDEMText holds the verdict once processNode returns true, and Depth is
        /// the current recursion depth.
        /// </summary>
        private class NodeState
        {
            public int TagNo;
            public bool IsDEMText;
            public int Depth;
        }

        // Recursive descent through the HTML elements on the parse tree.
        private static bool processNode(HtmlNode node, NodeState state)
        {
            // Content elements which we can simply ignore
            switch (node.NodeType)
            {
                // These structural and non-visible elements are passed over, and the walk
                // continues into their children.
                case HtmlNodeType.Element:
                    // boring elements
                    if (node.Name == "style" || node.Name == "meta" || node.Name == "html" || node.Name == "head"
                        || node.Name == "body" || node.Name == "script" || node.Name == "link")
                        break;

                    // We positively know if there's an explicit "classification marker".
                    if (node.Attributes.Any(a =>
                        a.Name == "id"
                        && a.Value != null
                        && (a.Value.ToLower().Contains("switchdemtext")
                        || a.Value.ToLower().Contains("switch-email-body"))) && state.TagNo >= 0)
                    {
                        // An id marker decides the message as DEM text, but only while no cover
                        // element has driven TagNo negative.
                        state.IsDEMText = true;
                        return true;
                    }

                    // The attachment id marker decides the message as not DEM text, under the same
                    // TagNo condition.
                    if (node.Attributes.Any(a => a.Name == "id" && a.Value != null && a.Value.ToLower().Contains("switch-email-attachment")) && state.TagNo >= 0)
                    {
                        state.IsDEMText = false;
                        return true;
                    }

                    if (node.Name == "center" || node.Name == "table" || node.Name == "tbody" || node.Name == "td" ||
                        node.Name == "tr" || node.Name == "div")
                    {
                        // Layout elements are counted and the walk continues into them.
                        state.TagNo++;
                        break;
                    }

                    // "IMG" is considered a special attachment if the src is "switch-image-hosting"
                    if (node.Name == "img")
                    {
                        // An image counts only after at least one layout element and only if its
                        // src holds the image-hosting marker; any other image is treated as a
                        // cover element.
                        if (state.TagNo <= 0) break;
                        if (!node.Attributes.Any(a => a.Name == "src" && a.Value != null && a.Value.ToLower().Contains("switch-image-hosting")))
                            break;
                        state.IsDEMText = true;
                        return true;
                    }

                    // This indicates there's a tag other than those we treat as "cover" (e.g. span b, i, k, sometimes plain old "a" hyperlink)
                    // NB: This will rule out anything along the lines of "(Email sent by Obrabex)"
                    if (node.Name != "img" && node.Name != "span" && node.Name != "b" && node.Name != "i" &&
                        node.Name != "strong" && node.Name != "a")
                    {
                        // The first other element ends the walk. The verdict is true only if at
                        // least three layout elements came first, so table>tr>td>p gives true and
                        // div>p gives false.
                        state.IsDEMText = state.TagNo >= 3;
                        return true;
                    }
                    // After a cover element the marker checks that need TagNo >= 0 or > 0 no
                    // longer pass, and any later content element yields false.
                    state.TagNo = -100000;
                    break;

                case HtmlNodeType.Comment:
                case HtmlNodeType.Text:

                    if ((node.ParentNode?.Name == "script") || (node.ParentNode?.Name == "style"))
                        break;

                    // Sometimes the SWITCH_VIEW is hidden in comments rather than elements
                    string html2 = (node.NodeType == HtmlNodeType.Comment)
                        ? ((HtmlCommentNode)node).Comment
                        : ((HtmlTextNode)node).Text;

                    if (string.IsNullOrEmpty(html2)) break;

                    html2 = HtmlEntity.DeEntitize(html2).Trim();
                    // The view marker is looked for only in comments, and the "has been sent to
                    // you" wording only in text nodes.
                    if ((node.NodeType == HtmlNodeType.Comment && html2.Contains("SWITCH_VIEW"))
                        || (node.NodeType == HtmlNodeType.Text && Regex.IsMatch(html2, @"has been sent to you.*?Switch"))
                        || (node.NodeType == HtmlNodeType.Text && Regex.IsMatch(html2, @"has been sent to you.*?Obrabex")))
                    {
                        state.IsDEMText = true;
                        return true;
                    }

                    break;
            }

            // Children are visited depth-first and the walk stops at the first decisive node.
            // Depth is only restored on the path that returns false.
            if (node.HasChildNodes && state.Depth < MAX_LEVELS)
            {
                state.Depth++;
                foreach (var childNode in node.ChildNodes)
                    if (processNode(childNode, state))
                        return true;
                state.Depth--;
            }

            // False means undecided, which makes GetDEMTextScore fall back to the penalty score.
            return false;
        }
    }
}
