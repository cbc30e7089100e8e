/*
 * Checks how a policy note in MIME form becomes HTML. In a multipart note, an inline image is
 * written to storage and its cid reference in the HTML is replaced by the stored file's absolute
 * path. A plain-text note becomes one HTML-encoded paragraph, and a note with no text part is
 * refused with AccessPackageException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Obrabex.Mobile.Common.Contracts;
using Obrabex.Mobile.Common.Exceptions;
using Xunit;

namespace Obrabex.Mobile.ESI.Tests
{
    public class PolicyNoteParserTests
    {
        static readonly byte[] Logo = { 0x89, 0x50, 0x4E, 0x47, 1, 2, 3, 4 };

        [Fact]
        public void InlineImagesAreStoredAndLinked()
        {
            var storage = new TestStorage();
            var note = "MIME-Version: 1.0\r\n" +
                "Content-Type: multipart/related; boundary=\"b1\"\r\n\r\n" +
                "--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n" +
                "<p>Read this <img src=\"cid:logo@note\"></p>\r\n" +
                "--b1\r\nContent-Type: image/png\r\nContent-ID: <logo@note>\r\nContent-Transfer-Encoding: base64\r\n\r\n" +
                Convert.ToBase64String(Logo) + "\r\n--b1--\r\n";

            var html = PolicyNoteParser.Parse("note-1", note, storage);

            // The test recomputes the stored name to find the file in Cache storage: the hex MD5
            // of the note id followed by the Content-ID without its angle brackets, here "note-1"
            // + "logo@note".
            var name = Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes("note-1" + "logo@note")));
            var stored = storage.GetInfo(new StorageKey(StorageType.Cache, name));
            Assert.Equal($"<p>Read this <img src=\"{stored.AbsolutePath}\"></p>", html.Trim());
            Assert.Equal(Logo, File.ReadAllBytes(stored.AbsolutePath));
        }

        [Fact]
        public void PlainTextBecomesEncodedParagraph()
        {
            var note = "Content-Type: text/plain\r\n\r\nTerms < rules\r\nAccept them";

            // The < is HTML-encoded and the CRLF between the two text lines becomes </br>, all
            // inside one paragraph.
            Assert.Equal("<p>Terms &lt; rules</br>Accept them</p>", PolicyNoteParser.Parse("note-2", note, new TestStorage()));
        }

        [Fact]
        public void NoteWithoutTextIsRefused()
        {
            var note = "Content-Type: image/png\r\nContent-Transfer-Encoding: base64\r\n\r\n" + Convert.ToBase64String(Logo);

            Assert.Throws<AccessPackageException>(() => PolicyNoteParser.Parse("note-3", note, new TestStorage()));
        }
    }
}
