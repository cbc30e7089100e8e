using System;
using Lucene.Net.Analysis;
using Lucene.Net.Analysis.TokenAttributes;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Highlight {
    /// <summary>
    /// One group of tokens that overlap in the text, with the offsets of the whole group and of
    /// its tokens that scored above zero.
    /// </summary>
    public class TokenGroup {
        private const int MAX_NUM_TOKENS_PER_GROUP = 50;
        private readonly IOffsetAttribute _offsetAtt;

        public TokenGroup(TokenStream tokenStream) {
            _offsetAtt = tokenStream.AddAttribute<IOffsetAttribute>();
        }

        public int NumTokens { get; private set; }
        public int StartOffset { get; private set; }
        public int EndOffset { get; private set; }
        public int MatchStartOffset { get; private set; }
        public int MatchEndOffset { get; private set; }

        /// <summary>
        /// All tokens' scores summed up
        /// </summary>
        public float TotalScore { get; private set; }

        /// <summary>
        /// Add the current token of the stream with its score
        /// </summary>
        public void AddToken(float score) {
            if (NumTokens >= MAX_NUM_TOKENS_PER_GROUP)
                return;
            int termStartOffset = _offsetAtt.StartOffset;
            int termEndOffset = _offsetAtt.EndOffset;
            if (NumTokens == 0) {
                StartOffset = MatchStartOffset = termStartOffset;
                EndOffset = MatchEndOffset = termEndOffset;
                TotalScore += score;
            }
            else {
                StartOffset = Math.Min(StartOffset, termStartOffset);
                EndOffset = Math.Max(EndOffset, termEndOffset);
                if (score > 0) {
                    if (TotalScore == 0) {
                        MatchStartOffset = termStartOffset;
                        MatchEndOffset = termEndOffset;
                    }
                    else {
                        MatchStartOffset = Math.Min(MatchStartOffset, termStartOffset);
                        MatchEndOffset = Math.Max(MatchEndOffset, termEndOffset);
                    }
                    TotalScore += score;
                }
            }
            NumTokens++;
        }

        /// <summary>
        /// Whether the current token of the stream starts after this group
        /// </summary>
        public bool IsDistinct() {
            return _offsetAtt.StartOffset >= EndOffset;
        }

        public void Clear() {
            NumTokens = 0;
            TotalScore = 0;
        }
    }
}
