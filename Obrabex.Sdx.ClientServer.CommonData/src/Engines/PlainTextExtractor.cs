/*
 * Reads a file's stream as text, using UTF-8 unless a byte-order mark says otherwise, in
 * 64K-character blocks until the stream ends or MaxLength characters are held. It returns that
 * text with empty metadata, and accepts every file name.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CommonData.Eval;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    public class PlainTextExtractor : ITextExtraction
    {
        private class Res : ITextExtractionResult
        {
            public Res(string text)
            {
                Text = text;
            }

            public string Text { get; }

            public KeyValuePair<string, string>[] Metadata => Array.Empty<KeyValuePair<string, string>>();
        }
        public ITextExtractionResult ExtractText(string filename, Func<Stream> getStream, ExtractTextOptions options, CancellationToken cancel)
        {
            var buffer = new char[64 * 1024];
            var output = new StringWriter();
            options = options ?? new ExtractTextOptions();
            var maxLength = options.MaxLength;
            // A MaxLength of zero or less means there is no limit.
            if (maxLength <= 0)
                maxLength = long.MaxValue;

            // The final true leaves the stream open, so disposing the reader does not dispose the
            // stream that getStream returned.
            using (var sr = new StreamReader(getStream(), Encoding.UTF8, true, buffer.Length, true))
            {
                var n = 0;
                while ((n = sr.ReadBlock(buffer, 0, buffer.Length)) > 0 && output.GetStringBuilder().Length < maxLength)
                {
                    cancel.ThrowIfCancellationRequested();
                    // Each write is cut to the room left. For example, with a limit of 100000, the
                    // second 65536-character block writes only 34464 characters, and the loop then
                    // stops.
                    output.Write(buffer, 0, (int)Math.Min(n, maxLength - output.GetStringBuilder().Length));
                }

                return new Res(output.GetStringBuilder().ToString());
            }
        }

        public bool IsSupported(string filename) => true;
    }
}
