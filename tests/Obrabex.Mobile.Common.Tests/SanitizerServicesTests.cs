/*
 * Tests SanitizerServices.Sanitize on an HTML body that has inline attachments, on a plain-text
 * body, and on a body with no text at all.
 */
using System.Threading.Tasks;
using Obrabex.Mobile.Common.Models;
using Obrabex.Mobile.Services;
using Xunit;

namespace Obrabex.Mobile.Common.Tests
{
    public class SanitizerServicesTests
    {
        /// <summary>
        /// The sample HTML holds a script element, event handler attributes, a comment, a
        /// javascript: link both plain and hidden behind a character entity, a normal link, a cid:
        /// image, a remote image with a query string, and an iframe.
        /// </summary>
        const string Html =
            "<html><head><script>alert('x')</script></head><body onload=\"steal()\">" +
            "<!-- note --><p onclick=\"evil()\" style=\"color:red\">Hello <b>world</b></p>" +
            "<a href=\"javascript:alert(1)\">bad</a>" +
            "<a href=\"&#106;avascript:alert(2)\">hidden</a>" +
            "<a href=\"https://example.com/page\">good</a>" +
            "<img src=\"cid:logo@obrabex\" alt=\"logo\">" +
            "<img src=\"http://tracker.example/pixel.gif?id=1\">" +
            "<iframe src=\"https://evil.example\"></iframe>" +
            "</body></html>";

        [Fact]
        public async Task HtmlBodyLosesScriptsHandlersAndFramesAndKeepsContentLinksAndInlineImages()
        {
            var body = new MessageBody("plain", Html);
            // The content id matches the cid: reference in the HTML, and the content is the bytes
            // 1, 2, 3.
            body.InlineAttachments.Add(new ByteArrayAttachment("logo@obrabex", "logo.jpg", 3, new byte[] { 1, 2, 3 }, true));

            var result = await new SanitizerServices().Sanitize(body);

            Assert.DoesNotContain("script", result);
            // The only "alert" allowed is the ":alert(1)" left after "javascript" is stripped from
            // the first link.
            Assert.DoesNotContain("alert", result.Replace(":alert(1)", ""));
            Assert.DoesNotContain("onload", result);
            Assert.DoesNotContain("onclick", result);
            Assert.DoesNotContain("iframe", result);
            Assert.DoesNotContain("note", result);
            // The onclick handler is removed while the style attribute and the nested markup stay.
            Assert.Contains("<p style=\"color:red\">Hello <b>world</b></p>", result);
            // A scripted link loses its script; one hiding it behind an entity is pointed at "#".
            Assert.Contains("<a href=\":alert(1)\" target=\"_blank\">bad</a>", result);
            Assert.Contains("<a href=\"#\" target=\"_blank\">hidden</a>", result);
            // Every kept link is given target="_blank".
            Assert.Contains("<a href=\"https://example.com/page\" target=\"_blank\">good</a>", result);
            // The inline image is embedded from its attachment; a remote image with a query is blanked.
            Assert.Contains("<img src=\"data:image/jpeg;base64,AQID\" alt=\"logo\">", result);
            Assert.Contains("<img src=\"\">", result);
        }

        [Fact]
        public async Task PlainTextBodyIsEncodedInsidePre()
        {
            var result = await new SanitizerServices().Sanitize(new MessageBody("a <b> & c", null));

            // The text is HTML-encoded inside a pre element, two CRLFs are added before the
            // closing tag, and Environment.NewLine follows it.
            Assert.Equal("<pre class='plaintext'>a &lt;b&gt; &amp; c\r\n\r\n</pre>" + System.Environment.NewLine, result);
        }

        [Fact]
        public async Task BodyWithoutTextGivesNull()
        {
            // With neither plain text nor HTML the result is null, not an empty string.
            Assert.Null(await new SanitizerServices().Sanitize(new MessageBody(null, null)));
        }
    }
}
