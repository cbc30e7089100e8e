using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Obrabex.Sdx.ClientServer.CommonData.Engines;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    /// <summary>
    /// The file being scored: its name, content, extracted text and metadata, and the keywords
    /// collected by the rules so far. Text is extracted once, when an engine first asks for it;
    /// a file that the text extractor does not support is read as plain text when plaintextFallback is set.
    /// </summary>
    internal class ScoreFileContext
    {
        private readonly Func<Stream> _open;
        private readonly ITextExtraction _textExtraction;
        private readonly ExtractTextOptions _options;
        private readonly bool _plaintextFallback;
        private readonly Dictionary<string, object> _cache = new Dictionary<string, object>();
        private bool _extracted;
        private string _text;
        private KeyValuePair<string, string>[] _metadata;

        public ScoreFileContext(ScoreCalculator calculator, string filename, long? length, Func<Stream> open, ITextExtraction textExtraction, ExtractTextOptions options, bool plaintextFallback)
        {
            Calculator = calculator;
            Filename = filename;
            _open = open;
            _textExtraction = textExtraction;
            _options = options;
            _plaintextFallback = plaintextFallback;
        }

        public ScoreCalculator Calculator { get; }

        public string Filename { get; }

        /// <summary>
        /// Keywords added and removed by the actions of the rules
        /// </summary>
        public HashSet<string> Keywords { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Stream OpenStream() => _open();

        public string GetText(CancellationToken cancel)
        {
            extract(cancel);
            return _text;
        }

        public KeyValuePair<string, string>[] GetMetadata(CancellationToken cancel)
        {
            extract(cancel);
            return _metadata;
        }

        /// <summary>
        /// Replace the text seen by the following rules (e.g. after redaction)
        /// </summary>
        public void SetText(string text)
        {
            lock (_cache)
            {
                _extracted = true;
                _text = text;
                _cache.Clear();
            }
        }

        public void SetMetadata(IEnumerable<KeyValuePair<string, string>> metadata)
        {
            lock (_cache)
            {
                _extracted = true;
                _metadata = metadata.ToArray();
                _cache.Clear();
            }
        }

        /// <summary>
        /// Get a value cached for this file (and its current text), otherwise create it.
        /// </summary>
        public T GetCache<T>(string key, Func<T> defaultValue)
        {
            object obj;
            lock (_cache)
            {
                if (!_cache.TryGetValue(key, out obj))
                {
                    _cache[key] = obj = defaultValue();
                }
            }
            return (T)obj;
        }

        private void extract(CancellationToken cancel)
        {
            lock (_cache)
            {
                if (_extracted)
                    return;
                using (var stream = _open())
                {
                    // A stream that already knows its text (e.g. a message body) needs no extraction.
                    var result = stream as ITextExtractionResult;
                    if (result == null)
                    {
                        var extractor = _textExtraction.IsSupported(Filename) ? _textExtraction : _plaintextFallback ? new PlainTextExtractor() : null;
                        result = extractor?.ExtractText(Filename, () => stream, _options, cancel);
                    }
                    _text = result?.Text;
                    _metadata = result?.Metadata ?? Array.Empty<KeyValuePair<string, string>>();
                }
                _extracted = true;
            }
        }
    }
}
