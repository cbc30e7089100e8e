using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    public interface ITextExtractionResult
    {
        string Text { get; }
        KeyValuePair<string, string>[] Metadata { get; }
    }

    public interface ITextExtraction
    {
        /// <summary>
        /// Gets a value indicating whether the extractor supports a given media format
        /// </summary>
        bool IsSupported(string filename);

        /// <summary>
        /// Extracts text from the given stream
        /// </summary>
        ITextExtractionResult ExtractText(string filename, Func<Stream> getStream, ExtractTextOptions options, CancellationToken cancel);
    }
}
