// Stand-in for Lucene.Net 3.0.3 (not served here): Lucene.Net.Index, handing the work on to
// Lucene.Net 4.8.
extern alias L4;
using System.Linq;
using L4Index = L4::Lucene.Net.Index;

namespace Lucene.Net.Index
{
    public class Term
    {
        public Term(string field, string text)
        {
            Field = field;
            Text = text;
        }

        public string Field { get; private set; }
        public string Text { get; private set; }

        internal L4Index.Term ToLucene()
        {
            return new L4Index.Term(Field, Text);
        }
    }

    public class IndexReader : System.IDisposable
    {
        internal readonly L4Index.IndexReader Inner;

        internal IndexReader(L4Index.IndexReader inner)
        {
            Inner = inner;
        }

        public static IndexReader Open(Lucene.Net.Store.Directory directory, bool readOnly)
        {
            // readOnly is ignored, and the 4.8 reader is always read-only; in Lucene.Net 3.0.3,
            // passing false opens a reader that can also delete documents and set norms.
            return new IndexReader(L4Index.DirectoryReader.Open(directory.Inner));
        }

        public int NumDocs()
        {
            return Inner.NumDocs;
        }

        public void IncRef()
        {
            Inner.IncRef();
        }

        public void DecRef()
        {
            Inner.DecRef();
        }

        public void Dispose()
        {
            Inner.Dispose();
        }
    }

    /// <summary>
    /// As in 3.0, it takes no reference to its sub-readers (they close when it is disposed).
    /// </summary>
    public class MultiReader : IndexReader
    {
        public MultiReader(IndexReader[] subReaders)
            : base(new L4Index.MultiReader(subReaders.Select(r => r.Inner).ToArray(), true))
        {
        }
    }

    public class IndexWriter : System.IDisposable
    {
        public sealed class MaxFieldLength
        {
            public static readonly MaxFieldLength UNLIMITED = new MaxFieldLength();
        }

        private readonly L4Index.IndexWriter inner;

        /// <summary>
        /// As in 3.0, creating an index commits it at once, so that a reader can open it empty.
        /// </summary>
        public IndexWriter(Lucene.Net.Store.Directory directory, Lucene.Net.Analysis.Analyzer analyzer, bool create, MaxFieldLength maxFieldLength)
        {
            var config = new L4Index.IndexWriterConfig(Lucene.Net.Util.Versions.Current, analyzer.Inner)
            {
                OpenMode = create ? L4Index.OpenMode.CREATE : L4Index.OpenMode.APPEND
            };
            inner = new L4Index.IndexWriter(directory.Inner, config);
            if (create)
                inner.Commit();
        }

        public void UpdateDocument(Term term, Lucene.Net.Documents.Document doc)
        {
            inner.UpdateDocument(term.ToLucene(), doc.ToLucene());
        }

        public void DeleteDocuments(Lucene.Net.Search.Query query)
        {
            inner.DeleteDocuments(query.Inner);
        }

        public void Commit()
        {
            inner.Commit();
        }

        public void Dispose()
        {
            inner.Dispose();
        }
    }
}

namespace Lucene.Net.QueryParsers
{
    public class ParseException : System.Exception
    {
        public ParseException(string message, System.Exception inner) : base(message, inner)
        {
        }
    }

    public class QueryParser
    {
        private readonly L4::Lucene.Net.QueryParsers.Classic.QueryParser inner;

        public QueryParser(Lucene.Net.Util.Version matchVersion, string field, Lucene.Net.Analysis.Analyzer analyzer)
        {
            inner = new L4::Lucene.Net.QueryParsers.Classic.QueryParser(Lucene.Net.Util.Versions.Current, field, analyzer.Inner);
        }

        public bool AllowLeadingWildcard
        {
            get { return inner.AllowLeadingWildcard; }
            set { inner.AllowLeadingWildcard = value; }
        }

        public Lucene.Net.Search.Query Parse(string query)
        {
            try
            {
                return Lucene.Net.Search.Query.Wrap(inner.Parse(query));
            }
            catch (L4::Lucene.Net.QueryParsers.Classic.ParseException e)
            {
                throw new ParseException(e.Message, e);
            }
        }
    }
}
