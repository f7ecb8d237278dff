using Lucene.Net.Analysis.Standard;

namespace Lucene.Melnotro
{
    /// <summary>
    /// Standard analysis: StandardAnalyzer's tokenizer, lower case and English stop words.
    /// </summary>
    public class MelnotroSearchAnalyzer : StandardAnalyzer
    {
        public MelnotroSearchAnalyzer(Lucene.Net.Util.Version matchVersion)
            : base(matchVersion)
        {
        }
    }
}
