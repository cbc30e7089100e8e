/*
 * Reports a match, as an empty capture array, when the file's stream starts with the bytes 'M' and
 * 'Z', and no match otherwise.
 */
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines
{
    internal class MZEngine : IMatchEngine
    {
        public string Id => "mz";

        public MatchInfo[] Match(ScoreFileContext context, Func<string, IEnumerable<TextRegion>> proximity, string hint, string value, bool capture, CancellationToken cancel)
        {
            using (var s = context.OpenStream())
            {
                // The second byte is only read if the first is 'M'; a stream with fewer than two
                // bytes gives -1 and so no match.
                return s.ReadByte() == 'M' && s.ReadByte() == 'Z' ? Array.Empty<MatchInfo>() : null;
            }
        }
    }
}
