/*
 * Wraps text or HTML content in a header and a footer by streaming it from a reader to a writer.
 * The plain-text path writes the header, then each line, then the footer. The HTML path splits the
 * input into tokens with readToken and classifies each one with getTag, making a single forward
 * pass. That pass first moves past leading document-structure tags to place the header before the
 * first real content, then continues to the closing body or html tag to place the footer, then
 * copies the rest. Both string overloads return the input unchanged when header and footer are
 * both null or empty.
 */
using System;
using System.IO;
using System.Text;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public static class HeaderHelper
    {
        /// <summary>
        /// Marker comments. getTag reports any &lt;!-- ... --&gt; token as "!", so InsertHtml
        /// passes over these markers like any other comment.
        /// </summary>
        public static readonly string START_COMMENT_HTML = "<!-- SWITCH_START -->";
        public static readonly string END_COMMENT_HTML = "<!-- SWITCH_END -->";

        /// <summary>
        /// Returns the text as is, including null, when there is nothing to add; otherwise a null
        /// text is treated as empty.
        /// </summary>
        public static string InsertText(string text, string header, string footer)
        {
            if (string.IsNullOrEmpty(header) && string.IsNullOrEmpty(footer)) { return text; }

            using (StringWriter sw = new StringWriter())
            {
                using (StringReader sr = new StringReader(text ?? string.Empty))
                {
                    InsertText(sw, sr, header, footer);
                }

                return sw.ToString();
            }
        }

        public static void InsertText(TextWriter dst, TextReader sr, string header, string footer)
        {
            if (header != null)
            {
                dst.Write(header);
                // Adds a line break only when the header lacks one, so the first content line
                // never joins the header's last line.
                if (!header.EndsWith("\r") && !header.EndsWith("\n"))
                {
                    dst.WriteLine();
                }
            }

            string line;
            // Rewriting every line with WriteLine turns each line ending into the writer's
            // NewLine. It also always ends the output with a line break, even when the input had
            // none.
            while ((line = sr.ReadLine()) != null)
            {
                dst.WriteLine(line);
            }

            if (footer != null)
            {
                // TrimEnd with an empty array removes trailing whitespace, so a footer that
                // already ends in a newline does not gain a blank line.
                dst.WriteLine(footer.TrimEnd(Array.Empty<char>()));
            }
        }

        public static string InsertHtml(string html, string header, string footer)
        {
            if (string.IsNullOrEmpty(header) && string.IsNullOrEmpty(footer)) { return html; }

            using (StringWriter sw = new StringWriter())
            {
                using (StringReader sr = new StringReader(html ?? string.Empty))
                {
                    InsertHtml(sw, sr, header, footer);
                }

                return sw.ToString();
            }
        }
        /// <summary>
        /// Both scans share one reader, so the footer search resumes where the header scan stopped,
        /// and the token that ended each scan is written right after the inserted text. When a scan
        /// reaches the end of input, readToken returns an empty string and the header or footer is
        /// appended at the end. Example:
        /// "&lt;html&gt;&lt;head&gt;&lt;title&gt;T&lt;/title&gt;&lt;/head&gt;&lt;body&gt;&lt;p&gt;x"
        /// copies everything through &lt;body&gt;, stops at &lt;p&gt;, and so gives
        /// "...&lt;body&gt;" + header + "&lt;p&gt;x".
        /// </summary>
        public static void InsertHtml(TextWriter dst, TextReader sr, string header, string footer)
        {
            string token = null;

            if (header != null)
            {
                string closingTag = null;

                // read tokens until we hit text or a non-html tag
                while ((token = readToken(sr)).Length > 0)
                {
                    string tag = getTag(token);

                    if (closingTag == null)
                    {
                        // Inside script, style or title, every token, text included, is copied
                        // until the matching closing tag, so their contents never count as page
                        // content.
                        switch (tag)
                        {
                            case "script":
                            case "style":
                            case "title":
                                closingTag = "/" + tag;
                                break;

                            default:
                                break;
                        }
                    }

                    if (closingTag == null)
                    {
                        // A null tag means a text token, which ends the scan so that the header
                        // lands before any visible text.
                        if (tag == null)
                        {
                            break;
                        }

                        // Comments, doctypes, closing tags and the listed head-related tags are
                        // copied through; any other opening tag is treated as the start of
                        // content.
                        bool isStartElement = !tag.StartsWith("!") && !tag.StartsWith("/") && !(tag == "body") && !(tag == "html") && !(tag == "style") && !(tag == "head") && !(tag == "meta") &&
                            !(tag == "style/") && !(tag == "head/") && !(tag == "meta/") && !(tag == "script/") && !(tag == "script") && !(tag == "title") && !(tag == "title/") &&
                            !(tag == "link") && !(tag == "link/");

                        if (isStartElement)
                        {
                            break;
                        }
                    }

                    if (closingTag != null && closingTag == tag)
                    {
                        closingTag = null;
                    }

                    dst.Write(token);
                }

                dst.Write(header);
                dst.Write(token);
            }

            if (footer != null)
            {
                while ((token = readToken(sr)).Length > 0)
                {
                    string tag = getTag(token);
                    // The footer goes just before the first closing body or html tag, whichever
                    // comes first.
                    if (tag == "/body" || tag == "/html") { break; }

                    dst.Write(token);
                }

                dst.Write(footer);
                dst.Write(token);
            }

            // now read the rest
            while ((token = readToken(sr)).Length > 0)
            {
                dst.Write(token);
            }
        }

        // <a => a
        // </a => a
        // <b/> => b/
        private static string getTag(string token)
        {
            // Returns null when the token, after leading whitespace, is not a tag. Otherwise it
            // returns the lowercased name, prefixed with "/" for a closing tag and suffixed with
            // "/" when the token ends in "/>". The name stops at the first character that is not a
            // letter, digit or '!', so "< /Body >" gives "/body", "<META charset=x/>" gives
            // "meta/" and "<!DOCTYPE html>" gives "!doctype".
            int i = 0;
            while (i < token.Length && char.IsWhiteSpace(token[i])) { i++; }

            if (i >= token.Length || token[i] != '<') { return null; }
            i++; // get past <

            while (i < token.Length && char.IsWhiteSpace(token[i])) { i++; }
            if (i >= token.Length) { return null; }

            string prefix = null;
            if (token[i] == '/')
            {
                prefix = "/";
                i++;
                while (i < token.Length && char.IsWhiteSpace(token[i])) { i++; }
            }

            int chars = token.Length - i;
            for (int j = i; j < token.Length; j++)
            {
                if (!char.IsLetterOrDigit(token[j]) && token[j] != '!')
                {
                    chars = j - i;
                    break;
                }
            }

            string suffix = string.Empty;
            // Only a token ending with '>' can count as self-closing; an unterminated tag gets no
            // suffix.
            if(token.EndsWith(">", StringComparison.Ordinal))
            {
                int j = token.Length - 2;
                while (j >= 0 && char.IsWhiteSpace(token[j])) { j--; }

                if (j >= 0 && token[j] == '/') { suffix = "/"; }
            }

            if (prefix != null) { return prefix + token.Substring(i, chars).ToLowerInvariant() + suffix; }
            return token.Substring(i, chars).ToLowerInvariant() + suffix;
        }

        // reads a html token
        // <blah> 
        // <blah<cr><lf>
        // <![CDATA[ blah ]]>
        // <!-- comments -->
        // text_otherwise
        private static string readToken(TextReader sr)
        {
            // Returns an empty string only at the end of input, which every caller uses as its
            // stop condition. Whitespace before a '<' stays in the same token as the tag, while
            // text ends at the next '<' and keeps its trailing whitespace. A tag runs to the first
            // '>', except that a comment needs "-->" and a CDATA section needs "]]>"; an
            // unterminated tag runs to the end of input.
            StringBuilder sb = new StringBuilder();

            int ch;
            bool istokenstart = true;
            while ((ch = sr.Peek()) != -1)
            {
                if (ch == (int)'<')
                {
                    bool isComment = false;
                    bool isCData = false;
                    // A '<' after text ends the text token without consuming the '<', leaving it
                    // for the next call.
                    if (!istokenstart) { break; }

                    // find the close
                    StringBuilder peeksb = new StringBuilder();

                    while ((ch = sr.Read()) != -1)
                    {
                        sb.Append((char)ch);
                        peeksb.Append((char)ch);

                        // The opening markers are checked only at the exact lengths of "<!--" and
                        // "<![CDATA[", so a '>' seen earlier closes the token as an ordinary tag.
                        if (peeksb.Length == 4) { isComment = peeksb.ToString() == "<!--"; }
                        if (peeksb.Length == 9) { isCData = peeksb.ToString().Equals("<![CDATA[", StringComparison.OrdinalIgnoreCase); }

                        if (ch == (int)'>')
                        {
                            bool skip = false;

                            if (isComment && 
                                (peeksb.Length == 2 || !(peeksb[peeksb.Length - 2] == '-' && peeksb[peeksb.Length - 3] == '-'))) { skip = true; }

                            if (isCData &&
                                (peeksb.Length == 2 || !(peeksb[peeksb.Length - 2] == ']' && peeksb[peeksb.Length - 3] == ']'))) { skip = true; }

                            if (!skip) { break; }
                        }
                    }

                    break;
                }
                else
                {
                    // reading actual token could go on for ever and taste like whitespace so root
                    // out trailing whitespace and break early
                    if (!char.IsWhiteSpace((char)ch)) { istokenstart = false; }
                    sb.Append((char)sr.Read());
                }
            }

            return sb.ToString();
        }
    }
}
