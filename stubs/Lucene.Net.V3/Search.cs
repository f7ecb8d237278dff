// Stand-in for Lucene.Net 3.0.3 and its Contrib (not served here): Lucene.Net.Search and
// Lucene.Net.Search.Vectorhighlight, handing the work on to Lucene.Net 4.8.
extern alias L4;
using System.Collections.Generic;
using System.Linq;
using Lucene.Net.Index;
using L4Search = L4::Lucene.Net.Search;

namespace Lucene.Net.Search
{
    public enum Occur { MUST, SHOULD, MUST_NOT }

    internal static class Occurs
    {
        public static L4Search.Occur ToLucene(Occur occur)
        {
            return occur == Occur.MUST ? L4Search.Occur.MUST : occur == Occur.SHOULD ? L4Search.Occur.SHOULD : L4Search.Occur.MUST_NOT;
        }
    }

    public class Query
    {
        internal readonly L4Search.Query Inner;

        internal Query(L4Search.Query inner)
        {
            Inner = inner;
        }

        /// <summary>
        /// Only BooleanQuery and TermQuery keep their own wrapper type. Any other query, such as a
        /// parsed wildcard, phrase or range query, comes back as a plain Query, so a test such as
        /// is WildcardQuery fails here. Lucene.Net 3.0.3 hands back the query's own class.
        /// </summary>
        internal static Query Wrap(L4Search.Query query)
        {
            if (query is L4Search.BooleanQuery)
                return new BooleanQuery((L4Search.BooleanQuery)query);
            if (query is L4Search.TermQuery)
                return new TermQuery((L4Search.TermQuery)query);
            return new Query(query);
        }
    }

    public class BooleanQuery : Query
    {
        public BooleanQuery() : this(new L4Search.BooleanQuery())
        {
        }

        internal BooleanQuery(L4Search.BooleanQuery inner) : base(inner)
        {
        }

        public void Add(Query query, Occur occur)
        {
            ((L4Search.BooleanQuery)Inner).Add(query.Inner, Occurs.ToLucene(occur));
        }

        public BooleanClause[] GetClauses()
        {
            return ((L4Search.BooleanQuery)Inner).GetClauses().Select(c => new BooleanClause(c)).ToArray();
        }
    }

    /// <summary>
    /// Setting Query changes the clause inside the query it came from.
    /// </summary>
    public class BooleanClause
    {
        private readonly L4Search.BooleanClause inner;

        internal BooleanClause(L4Search.BooleanClause inner)
        {
            this.inner = inner;
        }

        public Query Query
        {
            get { return Query.Wrap(inner.Query); }
            set { inner.Query = value.Inner; }
        }
    }

    public class TermQuery : Query
    {
        public TermQuery(Term term) : base(new L4Search.TermQuery(term.ToLucene()))
        {
        }

        internal TermQuery(L4Search.TermQuery inner) : base(inner)
        {
        }

        public Term Term
        {
            get
            {
                var term = ((L4Search.TermQuery)Inner).Term;
                return new Term(term.Field, term.Text);
            }
        }
    }

    public class WildcardQuery : Query
    {
        public WildcardQuery(Term term) : base(new L4Search.WildcardQuery(term.ToLucene()))
        {
        }
    }

    public static class NumericRangeQuery
    {
        public static Query NewIntRange(string field, int? min, int? max, bool minInclusive, bool maxInclusive)
        {
            return new Query(L4Search.NumericRangeQuery.NewInt32Range(field, min, max, minInclusive, maxInclusive));
        }

        public static Query NewDoubleRange(string field, double? min, double? max, bool minInclusive, bool maxInclusive)
        {
            return new Query(L4Search.NumericRangeQuery.NewDoubleRange(field, min, max, minInclusive, maxInclusive));
        }
    }

    public class Filter
    {
        internal readonly L4Search.Filter Inner;

        internal Filter(L4Search.Filter inner)
        {
            Inner = inner;
        }
    }

    public class FilterClause
    {
        internal readonly L4::Lucene.Net.Queries.FilterClause Inner;

        public FilterClause(Filter filter, Occur occur)
        {
            Inner = new L4::Lucene.Net.Queries.FilterClause(filter.Inner, Occurs.ToLucene(occur));
        }
    }

    public class BooleanFilter : Filter
    {
        public BooleanFilter() : base(new L4::Lucene.Net.Queries.BooleanFilter())
        {
        }

        public void Add(FilterClause clause)
        {
            ((L4::Lucene.Net.Queries.BooleanFilter)Inner).Add(clause.Inner);
        }
    }

    public class FieldCacheTermsFilter : Filter
    {
        public FieldCacheTermsFilter(string field, params string[] terms)
            : base(new L4Search.FieldCacheTermsFilter(field, terms))
        {
        }
    }

    public static class FieldCacheRangeFilter
    {
        public static Filter NewIntRange(string field, int? lowerVal, int? upperVal, bool includeLower, bool includeUpper)
        {
            return new Filter(L4Search.FieldCacheRangeFilter.NewInt32Range(field, lowerVal, upperVal, includeLower, includeUpper));
        }

        public static Filter NewDoubleRange(string field, double? lowerVal, double? upperVal, bool includeLower, bool includeUpper)
        {
            return new Filter(L4Search.FieldCacheRangeFilter.NewDoubleRange(field, lowerVal, upperVal, includeLower, includeUpper));
        }
    }

    public class ScoreDoc
    {
        internal ScoreDoc(L4Search.ScoreDoc inner)
        {
            Doc = inner.Doc;
            Score = inner.Score;
        }

        public int Doc { get; private set; }
        public float Score { get; private set; }
    }

    public class TopDocs
    {
        internal TopDocs(L4Search.TopDocs inner)
        {
            TotalHits = inner.TotalHits;
            ScoreDocs = inner.ScoreDocs.Select(d => new ScoreDoc(d)).ToArray();
        }

        public int TotalHits { get; private set; }
        public ScoreDoc[] ScoreDocs { get; private set; }
    }

    public class TopFieldDocs : TopDocs
    {
        internal TopFieldDocs(L4Search.TopFieldDocs inner) : base(inner)
        {
        }
    }

    public class SortField
    {
        public const int SCORE = 0;
        public const int STRING = 3;
        public const int INT = 4;
        public const int LONG = 6;
        public const int DOUBLE = 7;
        public const int CUSTOM = 9;

        internal readonly L4Search.SortField Inner;

        public SortField(string field, int type, bool reverse)
        {
            Inner = new L4Search.SortField(field, ToLucene(type), reverse);
        }

        private static L4Search.SortFieldType ToLucene(int type)
        {
            switch (type)
            {
                case SCORE: return L4Search.SortFieldType.SCORE;
                case STRING: return L4Search.SortFieldType.STRING;
                case INT: return L4Search.SortFieldType.INT32;
                case LONG: return L4Search.SortFieldType.INT64;
                case DOUBLE: return L4Search.SortFieldType.DOUBLE;
                // Type codes not listed here, such as FLOAT or DOC from Lucene.Net 3.0.3, fall
                // through to CUSTOM instead of getting their own sort type.
                default: return L4Search.SortFieldType.CUSTOM;
            }
        }
    }

    public class Sort
    {
        internal readonly L4Search.Sort Inner;

        public Sort(params SortField[] fields)
        {
            Inner = new L4Search.Sort(fields.Select(f => f.Inner).ToArray());
        }
    }

    public class IndexSearcher
    {
        private readonly L4Search.IndexSearcher inner;
        private bool doTrackScores;
        private bool doMaxScore;

        public IndexSearcher(IndexReader reader)
        {
            IndexReader = reader;
            inner = new L4Search.IndexSearcher(reader.Inner);
        }

        public IndexReader IndexReader { get; private set; }

        public void SetDefaultFieldSortScoring(bool doTrackScores, bool doMaxScore)
        {
            this.doTrackScores = doTrackScores;
            this.doMaxScore = doMaxScore;
        }

        public TopDocs Search(Query query, int n)
        {
            return Search(query, null, n);
        }

        public TopDocs Search(Query query, Filter filter, int n)
        {
            return new TopDocs(inner.Search(query.Inner, filter == null ? null : filter.Inner, n));
        }

        public TopFieldDocs Search(Query query, Filter filter, int n, Sort sort)
        {
            return new TopFieldDocs(inner.Search(query.Inner, filter == null ? null : filter.Inner, n, sort.Inner, doTrackScores, doMaxScore));
        }

        public Lucene.Net.Documents.Document Doc(int docId)
        {
            return Lucene.Net.Documents.Document.FromLucene(inner.Doc(docId));
        }

        /// <summary>
        /// The field selector is ignored, and every stored field is loaded; in Lucene.Net 3.0.3 a
        /// non-null selector decides which fields are loaded.
        /// </summary>
        public Lucene.Net.Documents.Document Doc(int docId, Lucene.Net.Documents.FieldSelector fieldSelector)
        {
            return Doc(docId);
        }
    }
}

namespace Lucene.Net.Search.Vectorhighlight
{
    using L4Highlight = L4::Lucene.Net.Search.VectorHighlight;

    public class FieldQuery
    {
        internal readonly L4Highlight.FieldQuery Inner;

        public FieldQuery(Query query, bool phraseHighlight, bool fieldMatch)
        {
            Inner = new L4Highlight.FastVectorHighlighter(phraseHighlight, fieldMatch).GetFieldQuery(query.Inner);
        }
    }

    public class FieldTermStack
    {
        internal readonly L4Highlight.FieldTermStack Inner;

        public FieldTermStack(IndexReader reader, int docId, string fieldName, FieldQuery fieldQuery)
        {
            Inner = new L4Highlight.FieldTermStack(reader.Inner, docId, fieldName, fieldQuery.Inner);
        }
    }

    public class FieldPhraseList
    {
        public class WeightedPhraseInfo
        {
            public int StartOffset { get; internal set; }
            public int EndOffset { get; internal set; }
        }

        public List<WeightedPhraseInfo> phraseList;

        public FieldPhraseList(FieldTermStack fieldTermStack, FieldQuery fieldQuery)
        {
            phraseList = new L4Highlight.FieldPhraseList(fieldTermStack.Inner, fieldQuery.Inner).PhraseList
                .Select(p => new WeightedPhraseInfo { StartOffset = p.StartOffset, EndOffset = p.EndOffset }).ToList();
        }
    }
}
