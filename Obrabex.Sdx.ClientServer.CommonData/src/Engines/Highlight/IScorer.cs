using Lucene.Net.Analysis;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Highlight {
    public interface IScorer {
        /// <summary>
        /// Called to init the Scorer with a TokenStream. You can grab references to
        /// the attributes you are interested in here and access them from
        /// <see cref="GetTokenScore()"/>.
        /// </summary>
        /// <param name="tokenStream"> the <see cref="TokenStream"/> that will be scored. </param>
        /// <returns> either a <see cref="TokenStream"/> that the Highlighter should continue using (eg
        ///         if you read the tokenSream in this method) or null to continue
        ///         using the same <see cref="TokenStream"/> that was passed in. </returns>
        TokenStream Init(TokenStream tokenStream);

        /// <summary>
        /// Called when a new fragment is started for consideration.
        /// </summary>
        void StartFragment();

        float GetTokenScore();

        /// <summary>
        /// Called when scoring for a fragment is complete.
        /// </summary>
        /// <returns> the score for this Fragment </returns>
        float FragmentScore { get; }
    }
}
