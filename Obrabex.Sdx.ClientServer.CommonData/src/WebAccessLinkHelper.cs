using Lucene.Net.Search;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Obrabex.Common.Crypto;
using HtmlAgilityPack;

namespace Obrabex.Sdx.ClientServer.CommonData
{
    public static class WebAccessLinkHelper
    {
        private static readonly Regex s_url = new Regex(@"\bhttps?://[\w\.-]{3,60}(:\d+)?(/[/a-zA-Z0-9\?=@_#\.%&-]{0,300})((\n|\r\n)[/a-zA-Z0-9\?=@_#\.%&-]{0,300})?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
        private static readonly Regex s_mediaRegex = new Regex(@"^\s*(?<guid>[0-9a-f-]{32,40})([:|#|_](?<orgid>[0-9a-f-]{32,40}))?(@(?<server>[\w\._-]+))?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Extracts all links to web access web pages
        /// </summary>
        /// <exception cref="ArgumentException"/>
        public static IEnumerable<Uri> GetLinks(string textOrHtml, bool isHtml)
        {
            if (String.IsNullOrEmpty(textOrHtml))
                yield break;

            if (isHtml)
            {
                HtmlDocument document = new HtmlDocument();
                document.LoadHtml(textOrHtml ?? String.Empty);
                foreach (HtmlNode node in document.DocumentNode.Descendants("a"))
                {
                    string link = node.Attributes["href"]?.Value;
                    if (link != null && Uri.TryCreate(WebUtility.HtmlDecode(link), UriKind.Absolute, out Uri uri))
                        yield return uri;
                }
            }
            else
            {
                MatchCollection matches = s_url.Matches(textOrHtml ?? string.Empty);
                foreach (Match match in matches)
                { 
                    if (match.Success)
                    {
                        var matchText = match.Value;


                        //check for embedded link first.
                        if (matchText.Contains("\n") || matchText.Contains("\r"))
                        {
                            matchText = matchText.Replace("\r", "");

                            if (Uri.TryCreate(matchText.Replace("\n", ""), UriKind.Absolute, out Uri uri))
                            {
                                if((IsCloud(uri) || IsLocal(uri) || IsRemote(uri)))
                                {
                                   yield return uri;
                                   continue;
                                }
                            }
                           matchText = matchText.Split('\n')[0];
                        }

                        if (Uri.TryCreate(matchText, UriKind.Absolute, out Uri simpleUri))
                           yield return simpleUri;
                    }
                }
            }
        }

        /// <summary>
        /// Finds all recognised links to web access pages and runns a function on each one
        /// to enable rewriting of URI contents.
        /// This is useful for translating local links into remote/cloud links 
        /// </summary>
        /// <exception cref="ArgumentException"/>
        public static string TranslateLinks(string textOrHtml, bool isHtml, Func<Uri, Uri> translator)
        {
            if (String.IsNullOrEmpty(textOrHtml))
                return textOrHtml;

            bool changed = false;
            if (isHtml)
            {
                HtmlDocument document = new HtmlDocument();
                document.LoadHtml(textOrHtml ?? string.Empty );
                
                changed = transformHtml(document, translator);

                if (!changed)
                    return textOrHtml;

                var outputHtml = new StringWriter();
                document.Save(outputHtml);
                return outputHtml.ToString();
            }
            else
            {
                var outputText = s_url.Replace(textOrHtml, ev =>
                {
                    if (Uri.TryCreate(ev.Value.Replace("\r", "").Replace("\n", ""), UriKind.Absolute, out Uri uri))
                    {
                        Uri newUri = translator(uri);
                        if (!uri.Equals(newUri))
                        {
                            changed = true;
                            return newUri.AbsoluteUri;
                        }
                    }

                    return ev.Value;
                });

                if (!changed)
                    return textOrHtml;

                return outputText;
            }
        }

        /// <summary>
        /// Scans all links with attributes and links embedded in text.
        /// </summary>
        /// <param name="document">The HTML document to be translated</param>
        /// <param name="translator">Function to apply to each link to translate</param>
        private static bool transformHtml(HtmlDocument document, Func<Uri, Uri> translator)
        {
            bool changed = false;
            foreach (HtmlNode node in document.DocumentNode.Descendants())
            {
                string link = node.Attributes["href"]?.Value;
                if (link != null && Uri.TryCreate(WebUtility.HtmlDecode(link), UriKind.Absolute, out Uri uri))
                {
                    Uri newUri = translator(uri);
                    if (!uri.Equals(newUri))
                    {
                        node.SetAttributeValue("href", newUri.AbsoluteUri);
                        changed = true;
                    }
                }

                // Also see if the link has no child nodes in case we've got something like <a href="..."><b>https://{host}/r/o/{guid}@{server}</b></a>
                if (!node.HasChildNodes && Uri.TryCreate(WebUtility.HtmlDecode(node.InnerText), UriKind.Absolute, out uri))
                {
                    Uri newUri = translator(uri);
                    if (!uri.Equals(newUri))
                    {
                        node.InnerHtml = WebUtility.HtmlEncode(newUri.AbsoluteUri);
                        changed = true;
                    }
                }
            }

            return changed;
        }

        /// <summary>
        /// Rewrites raven links within given text/html storageIds to include a particular recipient access code
        /// </summary>
        /// <param name="textOrHtml">Text to be updated</param>
        /// <param name="rac">RAC to include in any raven links</param>
        /// <returns>New text is original links are found, or the original text</returns>
        public static string InjectRemoteAccessCode(string textOrHtml, bool isHtml, string rac)
        {
            if (String.IsNullOrEmpty(textOrHtml))
                return textOrHtml;

            bool changed = false; 
            Guid? storageId = null;
            if (isHtml)
            {
                HtmlDocument document = new HtmlDocument();
                document.LoadHtml(textOrHtml ?? string.Empty);
                changed = transformHtml(document, uriOriginal =>
                {
                    if (IsWebAccessLink(uriOriginal))
                    {
                        // Just a simple way to see if we can extract a /l/ GUID
                        if (TryLocal(uriOriginal, out string localStorageId) && Guid.TryParse(localStorageId, out Guid parsedStorageId))
                            storageId = parsedStorageId;
                        return AppendRecipientAccessCode(uriOriginal, rac);
                    }

                    return uriOriginal;
                });

                // If it was a local link we need to scan for a storage/link id in any text as well as just link urls
                if (storageId != null && !String.IsNullOrEmpty(rac))
                    foreach (HtmlNode node in document.DocumentNode.Descendants())
                    {
                        if (!node.HasChildNodes && Guid.TryParse(node.InnerText, out Guid nodeStorageId) && nodeStorageId == storageId)
                        {
                            node.InnerHtml += "?" + WebUtility.HtmlEncode(rac);
                            changed = true;
                        }

                    }

                if (!changed)
                    return textOrHtml;

                var outputHtml = new StringWriter();
                document.Save(outputHtml);
                return outputHtml.ToString();
            }
            else
            {

                // First we deal with proper links
                string replaced = s_url.Replace(textOrHtml, ev =>
                {
                    if (Uri.TryCreate(ev.Value.Replace("\r", "").Replace("\n", ""), UriKind.Absolute, out Uri uriOriginal) && (IsWebAccessLink(uriOriginal)))
                    {
                        // Just a simple way to see if we can extract a /l/ GUID
                        if (TryLocal(uriOriginal, out string localStorageId) && Guid.TryParse(localStorageId, out Guid parsedStorageId))
                            storageId = parsedStorageId;

                        changed = true;
                        return AppendRecipientAccessCode(uriOriginal, rac).AbsoluteUri;
                    }
                    return ev.Value;
                });


                // Now we have to scan for a storage/link id in any text as well as just link urls
                if (storageId != null && !String.IsNullOrEmpty(rac))
                {
                    Regex idRegex = new Regex(@"\b(?<guid>[0-9a-f-]{32,40})\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                    replaced = idRegex.Replace(replaced, (ev) =>
                        {
                            if (Guid.TryParse(ev.Value, out Guid nodeStorageId) && nodeStorageId == storageId)
                                if ((ev.Index == 0 || Char.IsWhiteSpace(replaced[ev.Index - 1])) &&
                                    (ev.Index + ev.Length == replaced.Length || Char.IsWhiteSpace(replaced[ev.Index + ev.Length])))
                                {
                                    changed = true;
                                    return ev.Value + "?" + rac;
                                }
                            return ev.Value;
                        });
                }
                if (!changed)
                    return textOrHtml;
                return replaced;
            }
        }

        /// <summary>
        /// Returns true if two URIs point to the same final URI.
        /// </summary>
        public static bool IsSameMessageLink(Uri uri1, Uri uri2)
        {
            // In case of null values, just do an equals comparison
            if (uri1 == null || uri2 == null)
                return uri1 == uri2;

            // The following three if statements are manically dealing with multiple 
            // potential formats

            // If they are cloud links, then the IDs after the first @ need to be confirmed
            // to be the same so that different orgs don't clash
            if (TryCloud(uri1, out string cloudStorage1, out bool openImmediately1))
            {
                if (!TryCloud(uri2, out string cloudStorage2, out bool openImmediately2))
                    return false;

                return String.Equals(cloudStorage1.Replace("-", ""), cloudStorage2.Replace("-", ""), StringComparison.OrdinalIgnoreCase) && openImmediately1 == openImmediately2;

            }

            // Now just need to compare remote storage - no issue with wrapping org id or anything
            if (TryRemote(uri1, out string remoteStorage1))
            {
                if (!TryRemote(uri2, out string remoteStorage2))
                    return false;

                return String.Equals(remoteStorage1, remoteStorage2, StringComparison.OrdinalIgnoreCase);
            }

            // Now just need to compare package storage
            if (TryLocal(uri1, out string localStorage1))
            {
                if (!TryLocal(uri2, out string localStorage2))
                    return false;

                return String.Equals(localStorage1, localStorage2, StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }


        /// <summary>
        /// Searches the given text for links that are owned by a single server.
        /// </summary>
        /// <param name="textOrHtml"></param>
        /// <param name="isHtml"></param>
        /// <returns>The single URI, or null if no links are found, or at least two different URIs are found.</returns>
        public static Uri FindCloudOrRemoteLink(string textOrHtml, bool isHtml)
        {
            Uri firstLink = null;
            foreach(Uri link in WebAccessLinkHelper.GetLinks(textOrHtml, isHtml))
            {
                if (WebAccessLinkHelper.IsCloud(link) || WebAccessLinkHelper.IsRemote(link))
                {
                    if (firstLink == null)
                        firstLink = link;
                    else if (!IsSameMessageLink(firstLink , link))
                        return null;
                }
            }

            return firstLink;
        }


        /// <summary>
        /// Searches the given text for links that are owned by a single server.
        /// </summary>
        /// <param name="textOrHtml"></param>
        /// <param name="isHtml"></param>
        /// <returns>The single URI, or null if no links are found, or at least two different URIs are found.</returns>
        public static Uri FindCloudLink(string textOrHtml, bool isHtml)
        {
            Uri firstLink = null;
            foreach (Uri link in WebAccessLinkHelper.GetLinks(textOrHtml, isHtml))
                if (WebAccessLinkHelper.IsCloud(link))
                {
                    if (firstLink == null)
                        firstLink = link;
                    else if (!IsSameMessageLink(firstLink, link))
                        return null;
                }
  
            return firstLink;
        }

        /// <summary>
        /// Returns true if the URI is a web access link (cloud, local or remote)
        /// </summary>
        public static bool IsWebAccessLink(Uri url)
        {
            return WebAccessLinkHelper.IsCloud(url) || WebAccessLinkHelper.IsLocal(url) || WebAccessLinkHelper.IsRemote(url);
        }

        /// <summary>
        /// Returns true if this is a cloud (/r/ or /r/o/) style link
        /// </summary>
        public static bool IsCloud(Uri uri)
        {
            return TryCloud( uri, out string mediaId, out bool openImmediately);
        }

        public static bool TryCloud(Uri uri, out string mediaId, out bool openImmediately)
        {
            mediaId = null;
            openImmediately = false;

            if (!uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return false;

            Match m = Regex.Match(uri.AbsolutePath, @"/(r|remote\.aspx|remote)/(?<p1>[ro]/?)?(?<mid>([0-9a-f-]{32,40})([:|#|_][0-9a-f-]{32,40})?((@|%40)[\w\._-]{4,})?)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (m.Success && m.Groups["mid"].Success)
            {
                if (!checkMediaId(m.Groups["mid"].Value))
                    return false;

                mediaId = m.Groups["mid"].Value;
                openImmediately = m.Groups["p1"].Success && Char.ToLowerInvariant( m.Groups["p1"].Value[0] ) == 'o';

                int atIndex = mediaId.IndexOf("@");
                if (atIndex == -1)
                    atIndex = mediaId.IndexOf("%40");

                if (atIndex == -1 && uri.Host.StartsWith("reader", StringComparison.OrdinalIgnoreCase) && uri.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase))
                    mediaId += "@hub.vendor.example";

                return true;
            }

            // Now try the new package page for channel only GUID based links

            m = Regex.Match(uri.PathAndQuery, @"/ui/package\.aspx(/|/\?id=|\?id=)(?<guid>([0-9a-f-]{32,40}))", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (m.Success && m.Groups["guid"].Success)
            {
                if (!checkMediaId(m.Groups["guid"].Value))
                    return false;

                mediaId = m.Groups["guid"].Value + "@" + uri.Host;
                openImmediately = false;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true if this is a remote (/r/hk4sdx4535m35/filena.me) style link
        /// </summary>
        public static bool IsRemote(Uri uri)
        {
            return TryRemote(uri, out string _);
        }

        public static bool TryRemote(Uri uri, out string suffix)
        {
            suffix = null;
            if (!uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return false;

            Match m = Regex.Match(uri.AbsolutePath, @"/(r|remote\.aspx|remote)/(?<url>[hs].*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (!m.Success || !m.Groups["url"].Success)
                return false;

            suffix = m.Groups["url"].Value;
            return true;
        }

        /// <summary>
        /// Returns true if this is a local (/p/? style link
        /// </summary>
        public static bool IsLocal(Uri uri)
        {
            return TryLocal( uri, out string _);
        }

        /// <summary>
        /// Returns true if this is a local (/p/? style link
        /// </summary>
        public static bool TryLocal(Uri uri, out string storageId)
        {
            // Local can be like
            // https://x.com/p/guid
            // http://x.com/p
            storageId = null;
            if (!uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!Regex.IsMatch(uri.AbsolutePath, @"/(p|package\.aspx|package)(/|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return false;

            Match m = Regex.Match(uri.AbsolutePath, @"/(?<guid>[a-f0-9-]{26,64})(/|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            if (m.Success)
            {
                storageId = m.Groups["guid"].Value;
                if (checkSize(storageId))
                    return true;
            }

            if (uri.Query != null)
            {
                m = Regex.Match(uri.Query, @"[\?|&]id=(?<guid>[a-f0-9-]{26,64})", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (m.Success)
                {
                    storageId = m.Groups["guid"].Value;
                    if (checkSize(storageId))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the link of this link owned by the specified server
        /// </summary>
        /// <param name="original">Original link - local or cloud (general fine - doesn't have to be owned by us) - taken as is</param>
        /// <param name="webAccessBase">Base URI for web access, e.g. https://{host}:443/ui/client/</param>
        /// <param name="newStorageId">If this is a local link, then can set the new local storage/package ID here. Otherwise can be null.</param>
        /// <param name="server">Server name to create new link on if this was a cloud message and original did not specify a server</param>
        [SuppressMessage("Reliability", "CA2200:Rethrow to preserve stack details", Justification = "<Pending>")]
        public static Uri Rewrite(Uri webAccessBase, Uri original, string newStorageId, string server)
        {
            Uri newUri = null; string cloudMessageId; bool cloudOpenImmediately;
            if ( TryCloud(original, out cloudMessageId, out cloudOpenImmediately) )
            {
                if (!cloudMessageId.Contains("@"))
                {
                    if (server == null && !original.Host.EndsWith(".vendor.example", StringComparison.OrdinalIgnoreCase))
                        server = "hub.vendor.example";

                    if (server != null && Uri.CheckHostName(server) != UriHostNameType.Unknown)
                        cloudMessageId += "@" + server;
                }

                newUri = new Uri(webAccessBase, "r/" + (cloudOpenImmediately ? "o/" : "") + cloudMessageId.ToString().Replace(":", "_").Replace("#", "_"));
            }
            else
            {
                string suffix;
                if (TryRemote(original, out suffix))
                {
                    newUri = new Uri(webAccessBase, "r/" + suffix);
                }
                else if (TryLocal(original, out suffix))
                {
                    newUri = new Uri(webAccessBase, "p/" + (newStorageId ?? suffix));
                }
            }

            if (newUri != null && !String.IsNullOrEmpty(original.Query))
            {
                UriBuilder builder = new UriBuilder(newUri);
                builder.Query = Regex.Replace(original.Query, @"(^\??|&)id=[^&]*", "", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant).TrimStart('?');
                newUri = builder.Uri;
            }

            return newUri ?? original;
        }


        /// <summary>
        /// Finds the RAC (Recipient Access Code) in a link's query string and returns it
        /// </summary>
        /// <param name="uri">URI to parse</param>
        /// <returns>The perceived RAC (unescaped)</returns>
        public static string GetRecipientAccessCode(Uri uri)
        {
            return ParseQuery(uri?.Query, StringComparer.OrdinalIgnoreCase)[null]
                   .FirstOrDefault(v => v != null && Regex.IsMatch(v, @"^[a-zA-Z0-9]{4,}$"));
        }

        /// <summary>
        /// Returns the new URI with the RAC added (or overriden) in the URI query string.
        /// </summary>
        /// <param name="uri">The source URI</param>
        /// <param name="rac">The new RAC to insert - any existing RACs in the URI will be removed first</param>
        /// <returns>New URI with the changes or existing URI if no changes were made</returns>
        public static Uri AppendRecipientAccessCode(Uri uri, string rac)
        {
            // Basic algorithm is to parse any query strings, allow for multiple instances of the same query parameter name,
            // then build up and reassign back to the URI.
            // Removing the RAC is exactly the same process as the above but just ignore the RAC value while re-writing the query string.
            // This will maintain any other existing items unless there are no QS items left, in which case it'll remove the QS entirely
            UriBuilder newUri = new UriBuilder(uri) { Query = String.Empty };
            if (rac != null)
                AppendQuery(newUri, null, rac);

            // Parse any other query string params so we can rebuild them
            foreach (IGrouping<string, string> qsPair in ParseQuery(uri.Query, StringComparer.Ordinal))
            {
                if (qsPair.Key == null)
                    continue;
                foreach (var v in qsPair)
                    AppendQuery(newUri, qsPair.Key, v);
            }

            return newUri.Uri;
        }

        private static string escapeQsData(string v)
        {
            // The built in Escape function doesn't escape space, but it does appear to work okay with + instead (we'll unescape back to a space in the query string auth parsing)
            return Uri.EscapeDataString(v ?? String.Empty).Replace("%20", "+");
        }

        /// <summary>
        /// Parses an URL query string into a dictionary of query values.
        /// </summary>
        /// <param name="query">The raw, unparsed query string parameters</param>
        /// <param name="keyComparer">String comparer to use for query key parts</param>
        /// <returns>A dictionary of query key names and values</returns>
        public static ILookup<string, string> ParseQuery(string query, StringComparer keyComparer)
        {
            return (query ?? String.Empty).TrimStart('?')
                   .Split('&') // Individual piece e.g. key=value
                   .Where(kv => !String.IsNullOrEmpty(kv))
                   .Select(kv => new { unsplit = kv, p = kv.Split(new char[] { '=' }, 2) }) // Split into key and value
                   .Select(a => new KeyValuePair<string, string>(a.p.Length == 1 ? null : Uri.UnescapeDataString(a.p[0]), Uri.UnescapeDataString(a.p.Last().Replace("+", "%20")))) // Unescape both for handling the + char - and use the last item in the array in case the RHS has an = in it!
                   .ToLookup(a => a.Key?.Trim('\0'), a => a.Value?.Trim('\0'), keyComparer); // this lets us handle duplicate QS parameter names
        }

        /// <summary>
        /// Appends a key and value pair to the query string of the URI builder. Uses & to separate values as per standard.
        /// </summary>
        /// <param name="ub">The builder to modify</param>
        /// <param name="queryParam">The parameter name (e.g. rac) to append. Can be null for no parameter, e.g. just adding an =value onto a URI</param>
        /// <param name="value">The value to insert (e.g. the RAC itself)</param>
        public static void AppendQuery(UriBuilder ub, string queryParam, string value)
        {
            if (ub == null)
                throw new ArgumentNullException(nameof(ub));

            string query = (ub.Query ?? String.Empty).TrimStart('?');
            if (!String.IsNullOrEmpty(query))
                query += "&";
            if (queryParam != null)
                query += escapeQsData(queryParam) + "=";

            query += escapeQsData(value);
            ub.Query = query;
        }

        /// <summary>
        /// Checks the given media ID is formatted correctly.
        /// </summary>
        private static bool checkMediaId(string mediaId)
        {
            Match m = s_mediaRegex.Match(mediaId);
            if (!m.Success)
                return false;

            if (!Guid.TryParse(m.Groups["guid"].Value.Replace("-", ""), out Guid _))
                return false;

            if (m.Groups["orgid"].Success && !Guid.TryParse(m.Groups["orgid"].Value.Replace("-", ""), out Guid _))
                return false;

            if (m.Groups["server"].Success && Uri.CheckHostName(m.Groups["server"].Value) == UriHostNameType.Unknown)
                return false;

            return true;
        }

        /// <summary>
        /// Returns true if the value is longer than 26 characters, of even length, and holds only hex digits and dashes
        /// </summary>
        private static bool checkSize(string id)
        {
            if (id == null)
                return false;

            int count = 0;
            foreach (char c in id)
            {
                if (c >= 'a' && c <= 'f' || c >= 'A' && c <= 'F' || c >= '0' && c <= '9' || c == '-')
                    count++;
                else
                    return false;
            }

            return count % 2 == 0 && count > 26;
        }
    }
}
