// Stand-in for Lucene.Net 3.0.3 (not served here): Lucene.Net.Util, .Support, .Store and .Analysis,
// handing the work on to Lucene.Net 4.8.
extern alias L4;
using System.IO;

namespace Lucene.Net.Util
{
    public enum Version { LUCENE_30 }

    internal static class Versions
    {
        public const L4::Lucene.Net.Util.LuceneVersion Current = L4::Lucene.Net.Util.LuceneVersion.LUCENE_48;
    }

    public static class NumericUtils
    {
        /// <summary>
        /// The full-precision term of an int that a NumericField indexes; its bytes are ASCII, so
        /// the string stands for the same term.
        /// </summary>
        public static string IntToPrefixCoded(int val)
        {
            var bytes = new L4::Lucene.Net.Util.BytesRef();
            L4::Lucene.Net.Util.NumericUtils.Int32ToPrefixCoded(val, 0, bytes);
            return bytes.Utf8ToString();
        }
    }
}

namespace Lucene.Net.Support
{
    public static class Cryptography
    {
        public static bool FIPSCompliant { get; set; }
    }
}

namespace Lucene.Net.Store
{
    public class Directory : System.IDisposable
    {
        internal readonly L4::Lucene.Net.Store.Directory Inner;

        internal Directory(L4::Lucene.Net.Store.Directory inner)
        {
            Inner = inner;
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    public class FSDirectory : Directory
    {
        private FSDirectory(L4::Lucene.Net.Store.Directory inner) : base(inner)
        {
        }

        public static FSDirectory Open(DirectoryInfo path)
        {
            return new FSDirectory(L4::Lucene.Net.Store.FSDirectory.Open(path));
        }
    }
}

namespace Lucene.Net.Analysis
{
    public abstract class Analyzer
    {
        internal readonly L4::Lucene.Net.Analysis.Analyzer Inner;

        internal Analyzer(L4::Lucene.Net.Analysis.Analyzer inner)
        {
            Inner = inner;
        }

        public void Close()
        {
            Inner.Dispose();
        }
    }

    public class KeywordAnalyzer : Analyzer
    {
        public KeywordAnalyzer() : base(new L4::Lucene.Net.Analysis.Core.KeywordAnalyzer())
        {
        }
    }
}

namespace Lucene.Net.Analysis.Standard
{
    /// <summary>
    /// StandardTokenizer, lower case and English stop words.
    /// </summary>
    public class StandardAnalyzer : Analyzer
    {
        public StandardAnalyzer(Lucene.Net.Util.Version matchVersion)
            : base(new L4::Lucene.Net.Analysis.Standard.StandardAnalyzer(Lucene.Net.Util.Versions.Current))
        {
        }
    }
}
