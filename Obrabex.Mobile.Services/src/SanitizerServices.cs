using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Models;
using HtmlAgilityPack;
using Microsoft.Identity.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Text.RegularExpressions;

namespace Obrabex.Mobile.Services
{
    public class SanitizerServices : ISanitizerServices
    {
        static SanitizerServices()
        {
            HtmlDocument.MaxDepthLevel = HtmlDocument.MaxDepthLevel == int.MaxValue ? 10000 : HtmlDocument.MaxDepthLevel;
        }
        private readonly IWhiteList _whiteList;

        private SanitizerServices(IWhiteList whiteList)
        {
            _whiteList = whiteList;
        }

        /// <summary>
        /// Creates a <see cref="SanitizerServices"/> with the default whitelist to sanitize incoming HTML.
        /// </summary>
        public SanitizerServices() : this(WhiteList.Create(null)) { }

        public async Task<string> Sanitize(MessageBody body)
        {
            if (body.Html != null)
            {
                var sanitizedHtml = Sanitize(body.Html);

                if (body.InlineAttachments.Any())
                {
                    StringBuilder contentBuilder = new StringBuilder(sanitizedHtml);

                    foreach (var attachment in body.InlineAttachments)
                    {
                        if (!string.IsNullOrEmpty(attachment.Id))
                        {
                            var format = string.Empty;

                            if (attachment.Filename.Contains(".gif"))
                                format = "gif";
                            if (attachment.Filename.Contains(".jpg") || attachment.Filename.Contains(".jpeg"))
                                format = "jpeg";
                            if (attachment.Filename.Contains(".tiff"))
                                format = "tiff";
                            if (attachment.Filename.Contains(".bmp"))
                                format = "bmp";

                            var base64DataUrl = "data:image/" + $"{format}" + ";base64," + Convert.ToBase64String(await attachment.GetContentAsync());
                            contentBuilder.Replace("cid:" + attachment.Id, base64DataUrl);
                        }
                    }

                    return contentBuilder.ToString();
                }
                else
                {
                    return sanitizedHtml;
                }
            }
            else if (body.PlainText != null)
            {
                return PlainTextToHtml(body.PlainText, false, false);
            }

            return null;
        }

        public string Sanitize(string html, string allowedImageUrlPrefix = null, HtmlSanitizerOptions options = HtmlSanitizerOptions.None)
        {
            if (html == null)
                return null;
            HtmlDocument htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(html);
            return Sanitize(htmlDoc, allowedImageUrlPrefix, options);
        }

        public string Sanitize(string html)
        {
            return Sanitize(html, null, HtmlSanitizerOptions.None);
        }

        /// <summary>
        /// Using the whitelist set in the constructor this method will strip away any tags and attributes that are not 
        /// on the list. <para/>
        /// Further handling of style tags, links and images can be changed using the 
        /// <paramref name="allowedImageUrlPrefix"/> and <paramref name="options"/> parameters. 
        /// </summary>
        /// <param name="htmlDoc">The HtmlDocument that is to be cleaned up</param>
        /// <param name="allowedImageUrlPrefix">If not null or empty, image sources starting with this prefix are always kept. Other image sources are kept only if they are internal references (cid:, mid:), PNG, JPEG or GIF data URLs, or plain http(s) image URLs; all others are stripped.</param>
        /// <param name="options">ScopedStyles strips all style tags so the return value can be inserted in a <c>Div</c> or similar; TargetTop makes links open in _top instead of _blank; WordBreak injects CSS that breaks long words into multiple lines; RemoveRemoteImages strips images loaded over http(s).</param>
        /// <returns>The sanitized HTML.</returns>
        public string Sanitize(HtmlDocument htmlDoc, string allowedImageUrlPrefix = null, HtmlSanitizerOptions options = HtmlSanitizerOptions.None)
        {
            // Runs through the dom and checks all valid tags and their attributes.
            sanitizeNode(htmlDoc.DocumentNode, options);

            // This part is needed because the Sanitizer approves of all URLS as long as they are starting with http:// 
            sanitizeSpecial(htmlDoc.DocumentNode, allowedImageUrlPrefix, options);

            return postSanitize(htmlDoc.DocumentNode.WriteTo().Trim(), options);
        }

        private string postSanitize(string p, HtmlSanitizerOptions options)
        {
            // When deleting tags that are not allowed the contents of the tags but not the
            // tags them self, this means that someone could potentially send newlines (P) that
            // are encapsulated in a font tag and that could mess up the layout of the email.
            // So here we are removing all newlines that are encapsulated in a SPAN, FONT, STRONG
            // or B tag that are empty, i.e. don't contains any content.
            p = System.Text.RegularExpressions.Regex.Replace(p, "<(SPAN|FONT|STRONG|B)>\\s*(<P[^>]*>)\\s*</(SPAN|FONT|STRONG|B)>", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            // With scoped styles any remaining style tags are renamed and hidden
            // so they don't affect the viewer.
            if ((options & HtmlSanitizerOptions.ScopedStyles) != 0)
            {
                p = System.Text.RegularExpressions.Regex.Replace(p, "<\\s*style\\b", "<styleRemoved style='display:none;' ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                p = System.Text.RegularExpressions.Regex.Replace(p, "<\\s*/\\s*style\\b", "</styleRemoved ", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            return p;
        }

        private void sanitizeNode(HtmlNode node, HtmlSanitizerOptions options)
        {
            if (node.NodeType == HtmlNodeType.Comment)
            {
                if (node.ParentNode != null)
                    node.ParentNode.RemoveChild(node);
                return;
            }

            if (node.NodeType == HtmlNodeType.Element)
            {
                // Remove all tags that are not in our whitelist.
                if (!_whiteList.IsValidTag(node.Name))
                {
                    node.ParentNode.RemoveChild(node);
                    return;
                }

                if ((options & HtmlSanitizerOptions.ScopedStyles) != 0 && node.Name.Equals("style", StringComparison.OrdinalIgnoreCase))
                {
                    node.ParentNode.RemoveChild(node);
                    return;
                }

                for (var i = node.Attributes.Count - 1; i >= 0; i--)
                {
                    var attribute = node.Attributes[i];
                    // Remove all attributes that are not in our whitelist.
                    if (!_whiteList.IsValidAttribute(node.Name, attribute.Name))
                        node.Attributes.Remove(attribute);

                    // Clean up for hacks and scripts.
                    cleanValue(attribute);
                }

                if (node.Name.Equals("a", StringComparison.OrdinalIgnoreCase))
                {
                    if ((options & HtmlSanitizerOptions.TargetTop) != 0)
                        node.SetAttributeValue("target", "_top");
                    else
                        node.SetAttributeValue("target", "_blank");
                }

                if (node.Name.Equals("body", StringComparison.OrdinalIgnoreCase) && (options & HtmlSanitizerOptions.WordBreak) != 0)
                {
                        node.SetAttributeValue("style", node.GetAttributeValue("style", "") + "; word-wrap: break-word; white-space:normal; ");
                }

                if (node.Name.Equals("style", StringComparison.OrdinalIgnoreCase) && (options & HtmlSanitizerOptions.ScopedStyles) != 0)
                {
                    node.ParentNode.RemoveChild(node);
                }
            }

            if (node.HasChildNodes)
            {
                for (var i = node.ChildNodes.Count - 1; i >= 0; i--)
                {
                    sanitizeNode(node.ChildNodes[i], options);
                }
            }
        }

        private void cleanValue(HtmlAttribute attribute)
        {
            var octolessValue = attribute.Value.Replace("&quot;", "").Replace("\"", "").Replace("'", "").Replace("&amp;", "&");
            if (octolessValue != attribute.Value)
                attribute.Value = octolessValue;
            var tries = true;
            while (tries)
            {
                tries = fix(attribute, @"/\*([a]*|[^a]*)\*/");
                tries = fix(attribute, @"\bj\s*a\s*v\s*a\s*s\s*c\s*r\s*i\s*p\s*t\b") || tries;
                tries = fix(attribute, @"\bs\s*c\s*r\s*i\s*p\s*t\b") || tries;
                tries = fix(attribute, @"\bu\s*r\s*l\s*\(") || tries;
                switch (attribute.Name.ToLower())
                {
                    case "style":
                        tries = fix(attribute, @"\be\s*x\s*p\s*r\s*e\s*s\s*s\s*i\s*o\s*n\b") || tries;
                        tries = fix(attribute, @"\bb\s*e\s*h\s*a\s*v\s*i\s*o\s*r\b") || tries;
                        tries = fix(attribute, @"-[a-zA-Z\s]+-") || tries;

                        break;
                    case "media":
                        tries = fix(attribute, @"-[a-zA-Z\s]+-") || tries;
                        break;
                    case "href":
                    case "src":
                        tries = fix(attribute, @"\bm\s*o\s*c\s*h\s*a\b") || tries;
                        break;

                    default:
                        break;
                }

            }
        }


        private bool fix(HtmlAttribute attribute, string regex)
        {
            var octolessValue = Regex.Replace(attribute.Value, regex, "", RegexOptions.IgnoreCase);
            if (octolessValue != attribute.Value)
            {
                attribute.Value = octolessValue;
                return true;
            }
            return false;
        }

        private void sanitizeSpecial(HtmlNode htmlNode, string allowedImageUrlPrefix, HtmlSanitizerOptions options)
        {
            HtmlNodeCollection linkNodes = htmlNode.SelectNodes("//a");
            // Needed becuase html agility returns null instead of an empty collection (most other errors too, ugly api).
            if (linkNodes != null)
            {
                foreach (HtmlNode linkNode in linkNodes)
                {
                    var href = linkNode.GetAttributeValue("href", "");
                    if (!string.IsNullOrEmpty(href))
                    {
                        if (char.IsWhiteSpace(href[0]) || char.IsWhiteSpace(href[href.Length - 1]))
                            href = href.Trim();
                        // Neutralize links that is trying to hide their javascript nature.
                        if (href.Contains("&#") || href.StartsWith("javascript", StringComparison.OrdinalIgnoreCase) || href.StartsWith("vbscript", StringComparison.OrdinalIgnoreCase) || href.StartsWith("jscript", StringComparison.OrdinalIgnoreCase))
                        {
                            linkNode.SetAttributeValue("href", "#");

                        }

                    }
                }
            }

            HtmlNodeCollection imageNodes = htmlNode.SelectNodes("//img");
            // Needed becuase html agility returns null instead of an empty collection (most other errors too, ugly api).
            if (imageNodes != null)
            {
                foreach (HtmlNode imageNode in imageNodes)
                {
                    var src = imageNode.GetAttributeValue("src", string.Empty);
                    if (!string.IsNullOrEmpty(src) && (string.IsNullOrEmpty(allowedImageUrlPrefix) || !src.StartsWith(allowedImageUrlPrefix)) && !isGoodImageUrl(src, options))
                    {
                        // Pick up the source image and strip it out.
                        imageNode.SetAttributeValue("src", "");
                    }
                }
            }
            // do not allow any style attribute to have expressions.  Internet Explorer CSS does not validate their existence.
            // Note that the string comparisons are lower-case (translate(@attr,'ABCDEFGHIJKLMNOPQRSTUVWXYZ','abcdefghijklmnopqrstuvwxyz')='expression')
            // because XPATH 1.0 is case-sensitive. (See http://www.w3.org/TR/1999/REC-xpath-19991116/#section-String-Functions ) 
            imageNodes = htmlNode.SelectNodes("//*[contains(translate(@style, 'ABCDEFGHIJKLMNOPQRSTUVWXYZ', 'abcdefghijklmnopqrstuvwxyz'), 'expression')]");
            // Needed becuase html agility returns null instead of an empty collection (most other errors too, ugly api).
            if (imageNodes != null)
            {
                foreach (HtmlNode node in imageNodes)
                {
                    node.Attributes.Remove("style");
                }
            }

            if (options.HasFlag(HtmlSanitizerOptions.WordBreak))
            {
                imageNodes = htmlNode.SelectNodes("//head");
                // Needed becuase html agility returns null instead of an empty collection (most other errors too, ugly api).
                if (imageNodes != null)
                {
                    foreach (HtmlNode headNode in imageNodes)
                    {
                        headNode.AppendChild(HtmlNode.CreateNode("<style type='text/css'> * { word-wrap: break-word; white-space:pre-wrap; } p { word-wrap: break-word; white-space:pre-wrap; }</style>"));
                    }
                }
            }
        }

        private static bool isGoodImageUrl(string v, HtmlSanitizerOptions options)
        {
            if (string.IsNullOrEmpty(v))
                return false;
            if (v.StartsWith("mid:", StringComparison.OrdinalIgnoreCase) ||    // Internal reference in Exchange Web Services
                        v.StartsWith("cid:", StringComparison.OrdinalIgnoreCase))      // Internal reference in MIME/IMAP
                return true;
            if (v.StartsWith("data:image/png", StringComparison.OrdinalIgnoreCase) ||
                        v.StartsWith("data:image/jpeg", StringComparison.OrdinalIgnoreCase) ||
                        v.StartsWith("data:image/gif", StringComparison.OrdinalIgnoreCase))
                return true;
            try
            {
                var u = new Uri(v);
                if (u.Scheme != "https" && u.Scheme != "http")
                    return false;
                if (options.HasFlag(HtmlSanitizerOptions.RemoveRemoteImages))
                    return false;
                // ignore non-default ports and any queries.
                if (!u.IsDefaultPort || !string.IsNullOrEmpty(u.Query))
                    return false;
                var path = u.GetComponents(UriComponents.Path, UriFormat.Unescaped);
                // Only pure images, no scripts masquerascing as media.
                if ("|.gif|.png|.jpg|.jpeg|".IndexOf("|" + Path.GetExtension(path) + "|", StringComparison.OrdinalIgnoreCase ) == -1)
                    return false;
                return true;
            }
            catch
            {

            }
            return false;
        }

        /// <summary>
        /// Trims and wraps lines that are longer than <paramref name="width"/>
        /// </summary>
        public static void WrapText(TextWriter sw, string text, int width, string indent)
        {
            text = text ?? string.Empty;
            // Split into first and following lines.
            foreach (var aline in text.Replace("\r", "").Split('\n'))
            {
                var first = true;
                if (aline.Length == 0)
                {
                    sw.WriteLine();
                }
                else
                {
                    // Split into words.
                    string[] words = aline.Split(' ');
                    StringBuilder line = new StringBuilder();
                    bool haveWord = false;
                    foreach (string word in words)
                    {
                        if (line.Length + 4 + word.Length >= width && line.Length > 0)
                        {
                            if (!first)
                                sw.Write(indent);
                            first = false;
                            sw.WriteLine(line);
                            line.Length = 0;
                        }
                        if (word.Length > 0)
                            haveWord = true;
                        if (line.Length > 0 || !haveWord)
                            line.Append(" ");
                        line.Append(word);
                    }
                    if (line.Length > 0)
                    {
                        if (!first)
                            sw.Write(indent);
                        first = false;
                        sw.WriteLine(line);
                    }
                }
            }
        }

        /// <summary>
        /// Converts a plaintext string to html by linebreaking and generatig a &lt;pre&gt; element.
        /// </summary>
        public static string PlainTextToHtml(string plaintext, bool isFlowed, bool delsp)
        {
            return PlainTextToHtml(plaintext, isFlowed, delsp, "\r\n");
        }

        /// <summary>
        /// Converts a plaintext string to html by linebreaking and generatig a &lt;pre&gt; element.
        /// </summary>
        public static string PlainTextToHtml(string plaintext, bool isFlowed, bool delsp, string nl)
        {
            StringWriter writer = new StringWriter();
            WrapText(writer, plaintext, 80, String.Empty);
            StringBuilder combined = new StringBuilder("<pre class='plaintext'>");
            foreach (string newLine in writer.ToString().Split('\n'))
            {
                combined.Append(HtmlDocument.HtmlEncode(newLine.TrimEnd()) + nl);
            }
            combined.AppendLine("</pre>");
            return combined.ToString();
        }


        /// <summary>
        /// This method converts an HTML formatted string to a plaintext format
        /// by calling the overloaded PlainTextToHtml method and passing it an
        /// <code>HTMLDocument</code> object.
        /// </summary>
        /// <returns>A plain text formatted string without any HTML tags set</returns>
        public static string PlainTextToHtml(string text)
        {
            // Once its in HTML format we can pass it to the PlainTextToHtml method.
            HtmlDocument htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(text);
            return PlainTextToHtml(htmlDoc);
        }

        /// <summary>
        /// This method loads a <code>HTMLDocument</code> and returns a clean version of it
        /// to the previous method along with the conversion of special characters
        /// </summary>
        /// <returns>A plain text formatted string without any HTML tags set</returns>
        public static string PlainTextToHtml(HtmlDocument doc)
        {
            string pText;
            using (StringWriter sw = new StringWriter())
            {
                convertToPlainText(doc.DocumentNode, sw);
                pText = sw.ToString();
            }
            return pText;
        }
        
        private static void convertToPlainText(HtmlNode node, TextWriter outText)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Document:
                    foreach (HtmlNode subnode in node.ChildNodes)
                    {
                        convertToPlainText(subnode, outText);
                    }
                    break;

                case HtmlNodeType.Text:
                    String parentName = node.ParentNode.Name;
                    if ((parentName == "script") || (parentName == "style"))
                        break;

                    // this is the actual content - but it may be formatted with \r\n and all sort of crap
                    var text = ((HtmlTextNode)node).Text;

                    // is it a fake closing node 
                    if (HtmlNode.IsOverlappedClosingElement(text))
                        break;

                    // ignore empty nodes
                    if (text.Trim().Length > 0)
                    {
                        outText.Write(HtmlEntity.DeEntitize(text));
                    }

                    break;

                case HtmlNodeType.Element:
                    switch (node.Name)
                    {
                        case "p":
                            // treat paragraphs as crlf
                            outText.Write("\r\n\r\n");
                            break;
                        case "br":
                            outText.Write("\r\n");
                            break;
                        case "a":
                            if (node.Attributes.Contains("href"))
                            {
                                outText.Write(string.Format("[{0}] ", node.Attributes["href"].Value));
                            }
                            break;
                    }

                    if (node.HasChildNodes)
                    {
                        foreach (HtmlNode subnode in node.ChildNodes)
                        {
                            convertToPlainText(subnode, outText);
                        }
                    }
                    break;
            }
        }

    }
}
