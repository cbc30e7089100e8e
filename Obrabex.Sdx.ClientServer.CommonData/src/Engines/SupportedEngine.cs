using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    /// <summary>
    /// Matches when the text extractor supports the format of the file
    /// </summary>
    internal class SupportedEngine : IMatchEngine
    {
        public string Id => "supported";

        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            return context.Calculator.TextExtractor.IsSupported(context.Filename) ? Array.Empty<MatchInfo>() : null;
        }
    }
}
