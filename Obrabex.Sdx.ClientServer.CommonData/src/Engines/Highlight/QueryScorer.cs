using Lucene.Net.Index;
using Lucene.Net.Search;

namespace Obrabex.Sdx.ClientServer.CommonData.Engines.Highlight {
    /// <summary>
    /// Lucene's <see cref="Lucene.Net.Search.Highlight.QueryScorer"/> seen through <see cref="IScorer"/>.
    /// </summary>
    public class QueryScorer : Lucene.Net.Search.Highlight.QueryScorer, IScorer {
        public QueryScorer(Query query, IndexReader reader, string field) : base(query, reader, field) {
        }

        /// <summary>
        /// Called when a new fragment is started; scoring needs no fragment.
        /// </summary>
        public void StartFragment() {
            StartFragment(null);
        }
    }
}
