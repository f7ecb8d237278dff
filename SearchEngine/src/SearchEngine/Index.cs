/*
 * Keeps one on-disk Lucene index for a single schema: documents are turned into Lucene fields and
 * written through one IndexWriter, and searches share one reference-counted IndexReader.
 * Initialize must run before any read or write, because it creates the directory, analyzer and
 * writer that every other method uses; Close releases them. Each write path (AddDocument,
 * AddDocuments, RemoveDocument) commits under indexReaderSync and then drops the shared reader and
 * the query cache, so the next search opens a reader that sees the change. Query and RawQuery
 * build a query, filter and sort and page the hits through DoRawQuery. QueryEx adds a small cache
 * of built queries with their hits, folder counts and facets. MultiQuery searches several Index
 * objects at once and hands each hit to the index that owns its AppType.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Configuration;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using Lucene.Net.Store;
using log4net;
using Lucene.Net.Search.Vectorhighlight;
using Lucene.Melnotro;
using Lucene.Net.Support;

namespace SearchEngine
{
    public class Index
    {
        /// <summary>
        /// Every query parser, the analyzer and the writer are created with this match version.
        /// </summary>
        private const Lucene.Net.Util.Version LUCENE_VERSION = Lucene.Net.Util.Version.LUCENE_30;
        /// <summary>
        /// These lookup arrays are indexed by the integer value of the schema enums, so their order
        /// must match those enums' values: here 0 means not stored and 1 means stored.
        /// </summary>
        private static Lucene.Net.Documents.Field.Store[] LuceneToSchemaStore = { Field.Store.NO, Field.Store.YES };
        /// <summary>
        /// Gives the "index" flag for numeric fields; only the first schema index value maps to
        /// false, and any other index mode simply means indexed.
        /// </summary>
        private static bool[] LuceneIndexToBool = { false, true, true, true };
        /// <summary>
        /// Used only for text fields, where the schema index value chooses between analyzed, not
        /// analyzed and the no-norms variants.
        /// </summary>
        private static Lucene.Net.Documents.Field.Index[] LuceneToSchemaIndex = {
            Field.Index.NO, Field.Index.ANALYZED, Field.Index.NOT_ANALYZED,
            Field.Index.NOT_ANALYZED_NO_NORMS, Field.Index.ANALYZED_NO_NORMS
        };
        /// <summary>
        /// The second entry records positions and offsets, which the FieldTermStack in
        /// AddDocumentOffsets needs to report match offsets.
        /// </summary>
        private static Field.TermVector[] LuceneToSchemaVector = { Field.TermVector.NO, Field.TermVector.WITH_POSITIONS_OFFSETS };
        /// <summary>
        /// When q_cache holds this many entries, BuildSearchQueryEx evicts the entry with the
        /// lowest HitCount before adding a new one.
        /// </summary>
        private const int c_max_query_cache_size = 30;
        /// <summary>
        /// Caps on the facet scan in QueryEx: at most this many distinct facet field names per
        /// query, and below, at most that many distinct values counted per facet.
        /// </summary>
        private const int c_max_facetsPerQuery = 180;
        private const int c_max_hitsPerFacet = 70;

        /// <summary>
        /// Set once by the static constructor and applied to every parser made by
        /// CreateQueryParser.
        /// </summary>
        private static bool allowStartWildcards;
        private string name;
        private string path;
        /// <summary>
        /// Stays null when the constructor gets an empty app types string; MultiQuery reads it for
        /// every index it is given.
        /// </summary>
        private string[] indexAppTypes;
        private bool logEnabled;
        private Schema schema;

        private readonly ILog log = LogManager.GetLogger("Logger");

        private string indexPath;
        /// <summary>
        /// directory, analyzer and writer are null until Initialize runs and are disposed by Close.
        /// </summary>
        private Lucene.Net.Store.Directory directory;
        private Analyzer analyzer;
        private IndexWriter writer;
        /// <summary>
        /// Guards the shared reader and also every writer call, so updates, commits and reader
        /// swaps never interleave.
        /// </summary>
        private object indexReaderSync = new Object();
        /// <summary>
        /// The shared reader; null until the first GetIndexReader and again after each
        /// InvalidateIndexReader.
        /// </summary>
        private IndexReader indexReader;

        /// <summary>
        /// Maps the key built in BuildSearchQueryEx to a built query and its cached results; always
        /// accessed under its own lock, and cleared by every write path because cached hits belong
        /// to the reader they were collected with.
        /// </summary>
        private Dictionary<string, CachedQuery> q_cache = new Dictionary<string, CachedQuery>();

        /// <summary>
        /// The single key field of the schema, found by ValidateSchema; documents are replaced and
        /// deleted by its term.
        /// </summary>
        private SchemaField keyField;

        public Index(string name, string path,
                     Schema schema, bool LogEnabled,
                     string appTypes = "")
        {
            this.name = name;
            this.path = path;
            this.schema = schema;
            this.logEnabled = LogEnabled;
            // The list is split on commas without trimming, so "a, b" gives the app types "a" and
            // " b".
            if (!String.IsNullOrEmpty(appTypes))
            {
                indexAppTypes = appTypes.Split(',');
            }
            // Runs in the constructor so an object with no key field, two key fields or an unnamed
            // field never exists.
            ValidateSchema();
        }

        static Index()
        {
            allowStartWildcards = false;
            // TryParse writes false into the field when the setting is missing or is not
            // "true"/"false", so leading wildcards are off unless configured.
            bool.TryParse(ConfigurationManager.AppSettings["allowStartWildcards"], out allowStartWildcards);
        }

        /// <summary>
        /// Every parser made here takes the configured leading-wildcard setting, unless a caller
        /// changes it afterwards as CreateQuery does.
        /// </summary>
        public static Lucene.Net.QueryParsers.QueryParser CreateQueryParser(Lucene.Net.Util.Version matchVersion, string field, Lucene.Net.Analysis.Analyzer analyzer)
        {
            return new QueryParser(matchVersion, field, analyzer) { AllowLeadingWildcard = allowStartWildcards };
        }

        /// <summary>
        /// Converts each DocumentField to a Lucene field by the type, store, index and vector
        /// settings of its schema field, then replaces any indexed document that has the same key
        /// term. Nothing is committed here; AddDocument and AddDocuments commit afterwards.
        /// </summary>
        private void AddDocumentInternal(Document document, int commitInterval = 1000)
        {
            Lucene.Net.Documents.Document doc = new Lucene.Net.Documents.Document();
            string keyStr = null;
            string logInfo = "Added to " + name;
            foreach (DocumentField field in document.Fields)
            {
                // The log line is built for every field even when logging is off; it is only
                // written at the end if LogEnabled is set.
                logInfo += " " + field.Name + ": " + field.Value;

                // Each document field must have a schema field of the same name, since its type
                // and flags drive the conversion.
                SchemaField schemaField = Extensions.GetSchemaFieldByName(ref schema.Fields, field.Name, true);
                switch (schemaField.FieldType)
                {
                    case FieldType.IntegerType:
                        {
                            // The second argument is Lucene's precision step for the numeric
                            // field; integer fields are indexed as prefix-coded numeric terms, not
                            // as text.
                            NumericField fieldInt = new NumericField(schemaField.Name, 4,
                                       LuceneToSchemaStore[(int)schemaField.Store],
                                       LuceneIndexToBool[(int)schemaField.Index]);
                            // The field is added before its value is set; the document holds the
                            // field object, so the value set on the next line is the one that gets
                            // indexed.
                            doc.Add(fieldInt);
                            // A value that is not an integer throws FormatException here, before
                            // anything reaches the writer.
                            fieldInt.SetIntValue(int.Parse(field.Value));
                            break;
                        }
                    case FieldType.DoubleType:
                    case FieldType.DateTimeType:
                        {
                            // Date-time values go through the same double path, so their text must
                            // already be a number.
                            NumericField fieldDouble = new NumericField(schemaField.Name, 8,
                                       LuceneToSchemaStore[(int)schemaField.Store],
                                       LuceneIndexToBool[(int)schemaField.Index]);
                            doc.Add(fieldDouble);
                            // Both '.' and ',' become the current culture's decimal separator, so
                            // "3.5" and "3,5" parse as 3.5 in any culture; a value with a grouping
                            // separator such as "1,234.5" ends up with two decimal separators and
                            // does not parse.
                            string localeDecimalSeparator = System.Globalization.CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
                            string fixedDblStr = field.Value.Replace(".", localeDecimalSeparator).Replace(",", localeDecimalSeparator);
                            fieldDouble.SetDoubleValue(double.Parse(fixedDblStr));
                            break;
                        }
                    // Text is the only type that uses all three lookup arrays, including the term
                    // vector setting.
                    case FieldType.TextType:
                        {
                            doc.Add(new Lucene.Net.Documents.Field(schemaField.Name, field.Value,
                                       LuceneToSchemaStore[(int)schemaField.Store],
                                       LuceneToSchemaIndex[(int)schemaField.Index],
                                       LuceneToSchemaVector[(int)schemaField.Vector]));
                            break;
                        }
                    default:
                        throw new ArgumentException(String.Format(Strings.cInvalidFieldType, schemaField.FieldType.ToString()));
                }

                // If the document has no key field keyStr stays null; if it repeats the key field,
                // the last value is used.
                if (schemaField.IsKey)
                {
                    keyStr = field.Value;
                }
            }
            // The key term must be built the same way as in RemoveDocument, otherwise an update
            // would add a second copy instead of replacing the first.
            Lucene.Net.Index.Term keyTerm = CreateKeyTerm(keyStr);

            if (LogEnabled)
                log.Info(logInfo);

            // UpdateDocument deletes every document that contains keyTerm and then adds the new
            // one, as one writer operation.
            lock (indexReaderSync)
            {
                writer.UpdateDocument(keyTerm, doc);
            }
            // Cached queries hold hits and facets from the current reader, so they are dropped as
            // soon as the index changes.
            lock (q_cache)
                q_cache.Clear();
        }

        /// <summary>
        /// Finds where the query matched inside one stored field of one hit, using the field's term
        /// vector: the term stack holds the query terms found in the field with their offsets, and
        /// the phrase list merges them into matched phrases.
        /// </summary>
        private void AddDocumentOffsets(DocumentField docField, FieldQuery fieldQuery, IndexReader indexReader, int docId)
        {
            FieldTermStack termStack = new FieldTermStack(indexReader, docId, docField.Name, fieldQuery);
            FieldPhraseList phraseList = new FieldPhraseList(termStack, fieldQuery);

            List<DocumentFieldOffset> offsets = new List<DocumentFieldOffset>();
            foreach (FieldPhraseList.WeightedPhraseInfo phrase in phraseList.phraseList)
            {
                // A phrase from character 10 to 15 becomes Offset 10 with Length 5.
                offsets.Add(new DocumentFieldOffset() { Offset = phrase.StartOffset, Length = phrase.EndOffset - phrase.StartOffset });
            }

            docField.Offsets = offsets.ToArray();
        }

        /// <summary>
        /// Decides whether a field's value or offsets may go into a result; a null or empty list
        /// allows every field and every part.
        /// </summary>
        private bool CanReturnField(string fieldName,
                                    ReturnField[] fieldsToReturn,
                                    ReturnFieldPart value)
        {
            if (fieldsToReturn == null ||
                fieldsToReturn.Length == 0)
            {
                return true;
            }

            ReturnField field = fieldsToReturn.FindReturnField(fieldName);
            // A listed field passes when it asks for exactly this part or for both; a field listed
            // with Offsets passes CanReturnFieldOffset but not CanReturnFieldValue.
            return (field != null) && (field.ReturnPart == value || field.ReturnPart == ReturnFieldPart.ValueAndOffsets);
        }

        private bool CanReturnFieldValue(string fieldName, ReturnField[] fieldsToReturn)
        {
            return CanReturnField(fieldName, fieldsToReturn, ReturnFieldPart.Value);
        }

        private bool CanReturnFieldOffset(string fieldName, ReturnField[] fieldsToReturn)
        {
            return CanReturnField(fieldName, fieldsToReturn, ReturnFieldPart.Offsets);
        }

        /// <summary>
        /// Returns null when there are no filters, which the searches treat as unfiltered.
        /// </summary>
        private Filter CreateFilter(DocumentField[] filterFields)
        {
            if (filterFields == null ||
                filterFields.Length == 0)
            {
                return null;
            }
            // One filter is returned as is; several are wrapped so that every one of them must
            // match.
            if (filterFields.Length == 1)
            {
                DocumentField filterField = filterFields[0];
                return CreateFilterForDocumentField(filterField);
            }
            BooleanFilter booleanFilter = new BooleanFilter();
            for (int i = 0; i < filterFields.Length; ++i)
            {
                DocumentField filterField = filterFields[i];
                booleanFilter.Add(new FilterClause(CreateFilterForDocumentField(filterField), Occur.MUST));
            }

            return booleanFilter;
        }

        /// <summary>
        /// Builds a query in which each term must match in at least one search field, then swaps
        /// exact numeric terms for numeric range queries, because integer and double fields are
        /// indexed as prefix-coded numbers and a plain text term would never match them.
        /// </summary>
        private Lucene.Net.Search.Query CreateQuery(string queryText, string[] fieldsToSearchIn)
        {
            string fullQueryText = GenerateFullQueryText(queryText, fieldsToSearchIn);

            // The first search field is the parser's default field; fieldsToSearchIn must be
            // non-null, which GenerateFullQueryText checks before this line runs.
            Lucene.Net.QueryParsers.QueryParser qp = CreateQueryParser(LUCENE_VERSION,
                                               fieldsToSearchIn[0],
                                               analyzer);
            // Leading wildcards are allowed for this parser whatever the allowStartWildcards
            // setting says.
            qp.AllowLeadingWildcard = true;
            Lucene.Net.Search.Query query = qp.Parse(fullQueryText);
            // Only the direct clauses of a top-level boolean query are inspected; term queries
            // nested deeper stay as parsed.
            BooleanQuery booleanQuery = query as BooleanQuery;
            if (booleanQuery != null)
            {
                foreach (BooleanClause booleanClause in booleanQuery.GetClauses())
                {
                    TermQuery termQuery = booleanClause.Query as TermQuery;
                    if (termQuery != null)
                    {
                        Term term = termQuery.Term;
                        String termField = term.Field;
                        // The term's field must exist in the schema, since its type chooses the
                        // replacement.
                        SchemaField schemaField = Extensions.GetSchemaFieldByName(ref schema.Fields, termField, false);
                        switch (schemaField.FieldType)
                        {
                            case FieldType.IntegerType:
                                int intValue;
                                // "price:42" on an integer field becomes the range 42 to 42 with
                                // both ends included; text that does not parse as an integer keeps
                                // its term query.
                                if (int.TryParse(term.Text, out intValue))
                                {
                                    booleanClause.Query = NumericRangeQuery.NewIntRange(termField, intValue, intValue, true, true);
                                }
                                break;
                            case FieldType.DoubleType:
                                double doubleValue;
                                if (double.TryParse(term.Text, out doubleValue))
                                {
                                    booleanClause.Query = NumericRangeQuery.NewDoubleRange(termField, doubleValue, doubleValue, true, true);
                                }
                                break;
                            // Text and date-time clauses stay as parsed.
                            default:
                                continue;
                        }
                    }
                }
            }
            return query;
        }

        /// <summary>
        /// A null list gives a null Sort, which makes DoRawQuery, MultiQuery and QueryEx rank by
        /// relevance.
        /// </summary>
        private Sort CreateSort(SortSearchField[] sorts)
        {
            if (sorts == null)
            {
                return null;
            }
            List<SortField> sortFields = new List<SortField>(sorts.Length);
            foreach (SortSearchField sort in sorts)
            {
                sortFields.Add(CreateSortField(sort.Name, sort.Order));
            }

            return new Sort(sortFields.ToArray());
        }

        /// <summary>
        /// Opened read-only; the reader sees the index as of the last commit.
        /// </summary>
        private IndexReader CreateIndexReader()
        {
            return IndexReader.Open(directory, true);
        }

        /// <summary>
        /// The term that names a document by its key. An integer key is indexed as a numeric field,
        /// so its term is the prefix-coded value, not the text.
        /// </summary>
        private Term CreateKeyTerm(string keyValue)
        {
            // For an integer key the value is parsed and prefix-coded, so a null or non-numeric
            // key throws here.
            if (keyField.FieldType == FieldType.IntegerType)
            {
                return new Term(keyField.Name, Lucene.Net.Util.NumericUtils.IntToPrefixCoded(int.Parse(keyValue)));
            }
            return new Term(keyField.Name, keyValue);
        }

        /// <summary>
        /// Builds one sort field; the pseudo-name "&lt;Score&gt;", in any case, sorts by relevance.
        /// </summary>
        private SortField CreateSortField(String name, SortOrder order)
        {
            // Lucene sorts scores from high to low by default, so reversing for Asc puts the
            // lowest scores first; ordinary fields sort ascending by default and are reversed for
            // Desc.
            if (name.Equals("<Score>", StringComparison.InvariantCultureIgnoreCase))
            {
                return new SortField(null, SortField.SCORE, order == SortOrder.Asc);
            }

            return new SortField(name, GetSortFieldType(name), order == SortOrder.Desc);
        }

        /// <summary>
        /// Creates the shared reader when there is none and takes a reference to it for the caller,
        /// who releases it with DecRef. Both happen under the lock, so a concurrent
        /// InvalidateIndexReader cannot close the reader in between. A reader already handed out
        /// stays usable but is not reopened.
        /// </summary>
        private IndexReader GetIndexReader()
        {
            IndexReader idxReader;
            lock (indexReaderSync)
            {
                if (this.indexReader == null)
                {
                    this.indexReader = CreateIndexReader();
                }
                idxReader = this.indexReader;
                idxReader.IncRef();
            }

            return idxReader;
        }

        /// <summary>
        /// Maps a field name to a Lucene sort type through the schema; a name not in the schema is
        /// treated as an unknown type.
        /// </summary>
        private int GetSortFieldType(String fieldName)
        {
            SchemaField schemaField = Extensions.GetSchemaFieldByName(ref schema.Fields, fieldName, false);
            if (schemaField != null)
            {
                return GetSortFieldType(schemaField.FieldType);
            }
            return GetSortFieldType(FieldType.Unknown);
        }

        /// <summary>
        /// Date-time fields sort as long values and double fields as doubles; any type not listed
        /// throws ArgumentException.
        /// </summary>
        private static int GetSortFieldType(FieldType fieldType)
        {
            switch (fieldType)
            {
                case FieldType.IntegerType:
                    return SortField.INT;
                case FieldType.DateTimeType:
                    return SortField.LONG;
                case FieldType.DoubleType:
                    return SortField.DOUBLE;
                case FieldType.TextType:
                    return SortField.STRING;
                case FieldType.Unknown:
                    return SortField.CUSTOM;
                default:
                    throw new ArgumentException(String.Format(Strings.cInvalidFieldType, fieldType.ToString()));
            }
        }

        /// <summary>
        /// Splits query text into terms on spaces, keeping a double-quoted phrase together: red
        /// "big car" x gives red, "big car" and x.
        /// </summary>
        private static List<string> SplitTerms(string queryText)
        {
            List<string> terms = new List<string>();
            int pos = 0;
            string term;
            while (GetNextTerm(queryText, ref pos, out term))
            {
                terms.Add(term);
            }
            return terms;
        }

        /// <summary>
        /// Returns false only when pos has reached the end; GetNextTermString never moves pos past
        /// queryText.Length, so the equality test ends the loop.
        /// </summary>
        private static bool GetNextTerm(string queryText, ref int pos, out string term)
        {
            if (pos == queryText.Length)
            {
                term = null;
                return false;
            }

            GetNextTermString(queryText, ref pos, out term);
            return true;
        }

        /// <summary>
        /// Reads one term starting at pos and leaves pos on the first character of the next term. A
        /// quote opens a phrase only at the start of a term; inside a phrase a doubled quote
        /// becomes an escaped quote and a single quote closes it.
        /// </summary>
        private static void GetNextTermString(string queryText, ref int pos, out string term)
        {
            StringBuilder termSb = new StringBuilder();
            bool isStringTerm = false;
            int queryLength = queryText.Length;
            while (pos < queryLength)
            {
                char symbol = queryText[pos];
                // Traced on "say ""hi""" with its outer quotes: the term produced is "say \"hi\"",
                // with the inner quotes escaped for the query parser.
                if (symbol == '\"')
                {
                    if (isStringTerm)
                    {
                        // The second quote of a pair is skipped together with the first, which is
                        // why pos advances twice.
                        if (pos < queryLength - 1
                            && queryText[pos + 1] == '\"')
                        {
                            termSb.Append('\\');
                            termSb.Append('\"');
                            pos++;
                            pos++;
                            continue;
                        }
                        pos++;
                        break;
                    }
                    // A quote in the middle of an unquoted word ends that word before the quote,
                    // so ab"cd" yields ab and then "cd".
                    if (termSb.Length > 0)
                    {
                        break;
                    }
                    termSb.Append('\"');
                    isStringTerm = true;
                    pos++;
                    continue;
                }
                // Spaces end a plain term but are kept inside a phrase.
                if (symbol == ' ')
                {
                    if (!isStringTerm)
                    {
                        break;
                    }
                    termSb.Append(symbol);
                    pos++;
                    continue;
                }
                termSb.Append(symbol);
                pos++;
            }

            // The closing quote is added here rather than in the loop, so a phrase left open at
            // the end of the text is still closed.
            if (isStringTerm)
            {
                termSb.Append('\"');
            }

            // Skipping spaces here means the next call starts on a term; a query that begins with
            // a space yields an empty first term.
            while (pos < queryLength && queryText[pos] == ' ')
                pos++;

            term = termSb.ToString();
        }

        /// <summary>
        /// Each term must match in at least one search field: "a b" over fields x,y gives "+((x:a)
        /// OR (y:a)) AND +((x:b) OR (y:b))".
        /// </summary>
        private static string GenerateFullQueryText(string queryText, string[] fieldsToSearchIn)
        {
            // Term text is inserted verbatim, so wildcards, field prefixes or other parser syntax
            // inside a term reach the parser unchanged.
            StringBuilder fullQueryTextSb = new StringBuilder();
            if (fieldsToSearchIn == null)
            {
                throw new InvalidOperationException(Strings.cMissingSearchFields);
            }

            // Empty query text yields no terms and therefore an empty query string.
            List<string> terms = SplitTerms(queryText);
            for (int i = 0; i < terms.Count; ++i)
            {
                string term = terms[i];
                if (i > 0)
                {
                    fullQueryTextSb.Append(" AND ");
                }
                fullQueryTextSb.Append("+(");
                for (int j = 0; j < fieldsToSearchIn.Length; ++j)
                {
                    string fieldName = fieldsToSearchIn[j];
                    if (j > 0)
                    {
                        fullQueryTextSb.Append(" OR ");
                    }
                    // Each term is paired with every search field in turn, as field:term in
                    // parentheses.
                    fullQueryTextSb.AppendFormat("({0}:{1})", fieldName, term);
                }

                fullQueryTextSb.Append(")");
            }

            return fullQueryTextSb.ToString();
        }

        /// <summary>
        /// Builds a field-cache terms filter for one filter field; the value is a comma-separated
        /// list and a document passes when its field equals any listed value, so "1,5,9" on an
        /// integer field accepts 1, 5 or 9.
        /// </summary>
        private Filter CreateFilterForDocumentField(DocumentField filterField)
        {
            SchemaField schemaField = Extensions.GetSchemaFieldByName(ref schema.Fields, filterField.Name, false);
            switch (schemaField.FieldType)
            {
                case FieldType.IntegerType:
                    // Each piece is parsed with int.Parse, so spaces after the commas are accepted
                    // but a non-numeric piece throws FormatException.
                    string[] sintValues = filterField.Value.Split(new char[] { ',' });
                    var intValues = new List<int>(sintValues.Length);
                    foreach (string value in sintValues)
                    {
                        intValues.Add(int.Parse(value));
                    }
                    // These filters read field values from the field cache, so the filtered field
                    // must be indexed with a single value per document.
                    return new Lucene.Melnotro.IntFieldCacheTermsFilter(filterField.Name, intValues.ToArray());
                case FieldType.DoubleType:
                    string[] sdoubleValues = filterField.Value.Split(new char[] { ',' });
                    var doubleValues = new List<double>(sdoubleValues.Length);
                    foreach (string value in sdoubleValues)
                    {
                        doubleValues.Add(double.Parse(value));
                    }
                    // Because the list is split on commas, double values here must use the current
                    // culture's format without a comma, unlike AddDocumentInternal, which
                    // normalises separators.
                    return new Lucene.Melnotro.DoubleFieldCacheTermsFilter(filterField.Name, doubleValues.ToArray());
                // Text values are matched exactly as written, including any spaces left around the
                // commas.
                case FieldType.TextType:
                    string[] stringValues = filterField.Value.Split(new char[] { ',' });
                    return new Lucene.Melnotro.StringFieldCacheTermsFilter(filterField.Name, stringValues);
                // Date-time fields and other types cannot be used as filters and throw
                // ArgumentException.
                default:
                    throw new ArgumentException(String.Format(Strings.cInvalidFilterField, schemaField.Name));
            }
        }

        /// <summary>
        /// Builds a result document by walking the schema fields in order, taking a value when the
        /// field is stored and allowed, and offsets when it has a term vector, is allowed and a hit
        /// is present.
        /// </summary>
        private ScoredDocument CreateDocumentFromLucene(IndexReader indexReader,
                                                        FieldQuery fieldQuery,
                                                        ScoreDoc hit,
                                                        Lucene.Net.Documents.Document hitDoc,
                                                        ReturnField[] fieldsToReturn)
        {
            ScoredDocument result = new ScoredDocument();
            List<DocumentField> fields = new List<DocumentField>();
            foreach (SchemaField schemaField in schema.Fields)
            {
                // With fieldsToReturn null, as DoRawQuery passes it, every stored field value is
                // returned.
                bool returnStore = schemaField.Store == FieldStore.Store &&
                                   CanReturnFieldValue(schemaField.Name, fieldsToReturn);
                bool returnVector = schemaField.Vector == FieldTermVector.Vector &&
                                    CanReturnFieldOffset(schemaField.Name, fieldsToReturn);

                if (returnStore || returnVector)
                {
                    string fieldValue = null;
                    if (returnStore)
                    {
                        Lucene.Net.Documents.Field field = hitDoc.GetField(schemaField.Name);
                        if (field != null)
                        {
                            fieldValue = field.StringValue;
                        }
                    }
                    DocumentField docField = null;
                    // A field allowed only for offsets is still returned, with a null value.
                    if ((fieldValue != null) || returnVector)
                    {
                        docField = new DocumentField(schemaField.Name, fieldValue);
                    }

                    // Offsets need the hit's document id, so a null hit gives no offsets.
                    if (returnVector && hit != null && docField != null)
                    {
                        AddDocumentOffsets(docField, fieldQuery, indexReader, hit.Doc);
                    }

                    fields.Add(docField);
                }
            }
            result.Fields = fields.ToArray();
            // The score is only known when the document came from a hit.
            if (hit != null)
            {
                result.Score = hit.Score;
            }

            return result;
        }

        /// <summary>
        /// Runs a search on the shared reader and fills response with hits from offset to offset +
        /// pageSize. The reader reference taken here is released in the finally block on every
        /// path.
        /// </summary>
        private void DoRawQuery(Lucene.Net.Search.Query query,
                             Filter filter,
                             Sort sort,
                             int maxCount,
                             int offset,
                             int pageSize,
                             out QueryResponseClass response
            )
        {
            IndexSearcher searcher = new IndexSearcher(GetIndexReader());
            try
            {
                ScoreDoc[] hits;
                // With maxCount 0, exactly the hits needed for the page are collected: offset 20
                // and pageSize 10 collect the top 30 and return hits 20 to 29.
                int n = maxCount == 0 ? offset + pageSize : maxCount;
                try
                {
                    if (sort == null)
                    {
                        TopDocs topDocs = searcher.Search(query, filter, n);
                        hits = topDocs.ScoreDocs;
                    }
                    else
                    {
                        // Turns on score tracking so that hits sorted by a field still carry their
                        // score; the maximum score is not computed.
                        searcher.SetDefaultFieldSortScoring(true, false);
                        TopFieldDocs topDocs = searcher.Search(query, filter, n, sort);
                        hits = topDocs.ScoreDocs;
                    }
                }
                catch (Exception e)
                {
                    log.Error(e);
                    throw;
                }
                response = new QueryResponseClass();
                // Total is the number of hits collected, at most n, not the number of all matching
                // documents.
                response.Total = hits.Length;

                // On this early return response.Documents is left unset.
                if (hits.Length == 0 || offset < 0)
                    return;

                // Built once per page and reused for the offsets of every hit, with phrase
                // highlighting and per-field matching switched on.
                FieldQuery fieldQuery = new FieldQuery(query, true, true);

                List<ScoredDocument> docs = new List<ScoredDocument>();
                // A page that runs past the collected hits is cut at hits.Length.
                int maxIndex = offset + pageSize;
                for (int i = offset; i < hits.Length && i < maxIndex; ++i)
                {
                    try
                    {
                        ScoreDoc hit = hits[i];
                        Lucene.Net.Documents.Document hitDoc = searcher.Doc(hit.Doc);
                        // The reader passed here is the one that produced the hit ids, so the
                        // offsets are read from the same documents.
                        ScoredDocument scoredDoc = CreateDocumentFromLucene(searcher.IndexReader, fieldQuery, hit, hitDoc, null);
                        docs.Add(scoredDoc);
                    }
                    catch (Exception)
                    {
                        log.Error("Index = " + i.ToString() + "; hits.Length = " + hits.Length.ToString());
                        throw;
                    }
                }

                response.Documents = docs.ToArray();
            }
            finally
            {
                // The searcher does not own the reader; only this DecRef gives back the reference
                // taken by GetIndexReader.
                searcher.IndexReader.DecRef();
            }
        }

        /// <summary>
        /// The reader is dropped and its own reference released, so it closes once the searches
        /// already running on it have finished. The next GetIndexReader opens a fresh reader that
        /// sees committed changes.
        /// </summary>
        private void InvalidateIndexReader()
        {
            lock (q_cache)
                q_cache.Clear();

            lock (indexReaderSync)
            {
                if (indexReader != null)
                {
                    indexReader.DecRef();
                }
                indexReader = null;
            }
        }

        /// <summary>
        /// Enforces the schema rules the rest of the class depends on: every field has a name,
        /// there is exactly one key field and it is indexed, and numeric fields have no term
        /// vectors.
        /// </summary>
        private void ValidateSchema()
        {
            foreach (SchemaField field in schema.Fields)
            {
                if (field.Name.IsStringNullOrEmpty())
                {
                    throw new InvalidOperationException(Strings.FieldMustHaveName);
                }
                // keyField starts null, so a second key field is caught when the first has already
                // been stored.
                if (field.IsKey)
                {
                    if (keyField != null)
                    {
                        throw new InvalidDataException(String.Format(Strings.KeyFieldAlreadyDefined, keyField.Name, field.Name));
                    }
                    if (field.Index == FieldIndex.NoIndex)
                    {
                        throw new ArgumentException(String.Format(Strings.cKeyFieldMustBeIndexed, field.Name));
                    }
                    keyField = field;
                }
                // Term vectors and offsets are only produced for text fields, so numeric fields
                // with a vector setting are rejected.
                if (field.FieldType == FieldType.IntegerType ||
                    field.FieldType == FieldType.DoubleType ||
                    field.FieldType == FieldType.DateTimeType)
                {
                    if (field.Vector != FieldTermVector.NoVector)
                    {
                        throw new ArgumentException(String.Format(Strings.cInvalidNumericFieldVector, field.Name));
                    }
                }
            }

            // A key is required because every add and delete targets documents by the key term.
            if (keyField == null)
            {
                throw new InvalidDataException(Strings.KeyIsNotDefined);
            }
        }

        /// <summary>
        /// Builds query text in which each space-separated word is required and filters are
        /// appended, grouping repeated filter names with OR.
        /// </summary>
        private string BuildSearchQueryStr(string queryText, DocumentField[] Filters)
        {
            // Each space becomes " +", so "a b" gives "+a +b".
            string fullQueryText = "+" + queryText.Replace(" ", " +");
            if (Filters != null)
            {
                // The count of each filter name decides whether that filter stands alone or joins
                // an OR group.
                Dictionary<string, int> fldList = new Dictionary<string, int>();
                foreach (DocumentField field in Filters)
                {
                    if (fldList.ContainsKey(field.Name))
                    {
                        fldList[field.Name]++;
                    }
                    else
                    {
                        fldList.Add(field.Name, 1);
                    }
                }

                Dictionary<string, string> vals = new Dictionary<string, string>();
                foreach (DocumentField field in Filters)
                {
                    string fieldTxt = field.Name + ":\"" + field.Value + "\"";
                    // With filters Size=M, Color=red and Color=blue, the result ends with AND
                    // Size:"M" AND (Color:"red" OR Color:"blue"): single filters are appended in
                    // their order, groups after them.
                    if (fldList[field.Name] < 2)
                    {
                        fullQueryText += " AND " + fieldTxt;
                    }
                    else
                    {
                        if (!vals.ContainsKey(field.Name))
                            vals.Add(field.Name, fieldTxt);
                        else
                            vals[field.Name] += " OR " + fieldTxt;
                    }
                }

                foreach (string fld in vals.Values)
                {
                    fullQueryText += " AND (" + fld + ")";
                }
            }

            return fullQueryText;
        }

        /// <summary>
        /// Returns the cached query for this text, filters and maxCount, or builds one, adds it to
        /// the cache and returns it. A cache hit increments HitCount, which decides what is evicted
        /// later.
        /// </summary>
        private CachedQuery BuildSearchQueryEx(string queryText, DocumentField[] Filters, int maxCount)
        {
            CachedQuery cq = null;
            string curSearchQry = queryText + "{" + maxCount + "}";
            if (Filters != null)
            {
                foreach (DocumentField field in Filters)
                {
                    // The cache key is the query text and {MaxCount}, since the cached hits are cut
                    // at MaxCount, with each filter appended as Name{Value}, in the given order. The
                    // same filters in another order produce a separate cache entry. With query "abc",
                    // MaxCount 0 and filter Color=red the key is "abc{0}Color{red}".
                    curSearchQry += field.Name + "{" + field.Value + "}";
                }
            }
            // Lookup and HitCount increment happen under the lock; the query itself is built
            // outside it.
            lock (q_cache)
            {
                if (q_cache.ContainsKey(curSearchQry))
                {
                    cq = q_cache[curSearchQry];
                    ++cq.HitCount;
                }
            }

            if (cq == null)
            {
                BooleanQuery mainQuery = new BooleanQuery();

                // Each space-separated word becomes required: "red car" becomes "+red +car".
                queryText = "+" + queryText.Replace(" ", " +");
                // Words with no field prefix are searched in the fixed default field named here.
                QueryParser parser = CreateQueryParser(LUCENE_VERSION, "TextC623975962814A5FAAD7FA1CD85DA0DB", analyzer);
                mainQuery.Add(parser.Parse(queryText), Occur.MUST);

                if (Filters != null)
                {
                    // The keyword analyzer keeps each filter value as a single exact term,
                    // whatever spaces or punctuation it contains.
                    var keywordAnalyzer = new Lucene.Net.Analysis.KeywordAnalyzer();
                    // Names given once become required clauses; names given more than once become
                    // a group in which any value may match.
                    Dictionary<string, int> fldList = new Dictionary<string, int>();
                    foreach (DocumentField field in Filters)
                    {
                        if (fldList.ContainsKey(field.Name))
                        {
                            fldList[field.Name]++;
                        }
                        else
                        {
                            fldList.Add(field.Name, 1);
                        }
                    }

                    Dictionary<string, BooleanQuery> flagQueries = new Dictionary<string, BooleanQuery>();
                    foreach (DocumentField field in Filters)
                    {
                        // Each filter is parsed as name:"value", so the value is always treated as
                        // one quoted phrase.
                        Lucene.Net.Search.Query subFilterQ = CreateQueryParser(LUCENE_VERSION, "TextC623975962814A5FAAD7FA1CD85DA0DB", keywordAnalyzer).Parse(field.Name + ":\"" + field.Value + "\"");
                        if (fldList[field.Name] < 2)
                        {
                            mainQuery.Add(subFilterQ, Occur.MUST);
                        }
                        else
                        {
                            if(!flagQueries.ContainsKey(field.Name))
                            {
                                flagQueries.Add(field.Name, new BooleanQuery());
                            }
                            flagQueries[field.Name].Add(subFilterQ, Occur.SHOULD);
                        }
                    }
                    // Each group is required as a whole while its members are optional, so at
                    // least one of the values of a repeated name must match.
                    foreach(var query in flagQueries.Values)
                    {
                        mainQuery.Add(query, Occur.MUST);
                    }
                }

                // HitCount starts at 1 to count this first use.
                cq = new CachedQuery();
                cq.Query = mainQuery;
                cq.HitCount = 1;
                lock (q_cache)
                {
                    // Another thread may have added the same key while this one was building; then
                    // the existing entry stays and this request uses its own new query, which is
                    // not cached.
                    if (!q_cache.ContainsKey(curSearchQry))
                    {
                        // Eviction removes the entry with the lowest HitCount; on a tie the first
                        // one met in the dictionary's enumeration is removed.
                        if (q_cache.Count >= c_max_query_cache_size)
                        {
                            //find least used
                            int minHit = Int32.MaxValue;
                            string remKey = "";
                            foreach (KeyValuePair<string, CachedQuery> de in q_cache)
                            {
                                if (de.Value.HitCount < minHit)
                                {
                                    minHit = de.Value.HitCount;
                                    remKey = de.Key;
                                }
                            }

                            if (remKey != "")
                                q_cache.Remove(remKey);
                        }

                        q_cache.Add(curSearchQry, cq);
                    }
                }
            }

            return cq;
        }

        /// <summary>
        /// Adds or replaces one document and commits at once, then drops the shared reader so the
        /// next search sees the change.
        /// </summary>
        public void AddDocument(Document document)
        {
            AddDocumentInternal(document, 1000);
            lock (indexReaderSync)
            {
                writer.Commit();
            }
            // Invalidation comes after the commit, because a reader opened before the commit would
            // not see the new document.
            InvalidateIndexReader();
        }

        /// <summary>
        /// Adds or replaces a batch with a single commit at the end.
        /// </summary>
        public void AddDocuments(Document[] documents)
        {
            foreach (Document document in documents)
            {
                AddDocumentInternal(document, 10000);
            }

            // If one document throws, the loop stops before this commit, and the documents already
            // given to the writer are not committed here.
            lock (indexReaderSync)
            {
                writer.Commit();
            }
            InvalidateIndexReader();
        }

        /// <summary>
        /// Returns true when any document matches the parsed filter.Name:filter.Value; the value
        /// goes through the query parser and the analyzer, so parser syntax in it takes effect.
        /// </summary>
        public bool CheckFieldValueExists(DocumentField filter)
        {
            IndexSearcher searcher = new IndexSearcher(GetIndexReader());
            try
            {
                Lucene.Net.Search.Query query = CreateQueryParser(LUCENE_VERSION, null, analyzer).Parse(
                    String.Format(@"{0}:{1}", filter.Name, filter.Value));

                // Only one hit is collected, but TotalHits counts every match, so any match gives
                // true.
                TopDocs docsFound = searcher.Search(query, 1);
                return docsFound.TotalHits > 0;
            }
            finally
            {
                searcher.IndexReader.DecRef();
            }
        }

        /// <summary>
        /// Releases the reader, the cache, the writer, the analyzer and then the directory, which
        /// the writer and reader use and so goes last.
        /// </summary>
        public void Close()
        {
            lock (indexReaderSync)
            {
                if (indexReader != null)
                {
                    // The shared reader is disposed directly here rather than released with
                    // DecRef.
                    indexReader.Dispose();
                }
                indexReader = null;
            }
            lock (q_cache)
                q_cache.Clear();

            writer.Dispose();
            analyzer.Close();
            directory.Dispose();
        }

        /// <summary>
        /// Deletes the whole folder given as path, including the Index folder made by Initialize,
        /// and clears the query cache.
        /// </summary>
        public void DeleteIndex()
        {
            System.IO.Directory.Delete(path, true);
            lock (q_cache)
                q_cache.Clear();
        }

        /// <summary>
        /// Counts the documents visible to the shared reader, leaving out deleted ones.
        /// </summary>
        public int DocumentCount()
        {
            IndexReader reader = GetIndexReader();
            try
            {
                return reader.NumDocs();
            }
            finally
            {
                reader.DecRef();
            }
        }

        /// <summary>
        /// Returns the stored value of fieldName from the document that sorts highest by that
        /// field, or null when no document has a term in it.
        /// </summary>
        public string GetLastValue(string fieldName, FieldType fieldType)
        {
            IndexSearcher searcher = new IndexSearcher(GetIndexReader());
            try
            {
                // The wildcard matches every document that has any term in the field; the field is
                // named in the text, so the parser needs no default field.
                Lucene.Net.Search.Query query = CreateQueryParser(LUCENE_VERSION, null, analyzer).Parse(
                    String.Format(@"{0}:*", fieldName));
                // Sorting reversed puts the largest value first, and only that hit is collected.
                var docsFound = searcher.Search(query, null, 1, new Lucene.Net.Search.Sort(new SortField(fieldName, GetSortFieldType(fieldType), true)));
                if (docsFound.TotalHits == 0)
                    return null;

                var doc = docsFound.ScoreDocs[0].Doc;
                Lucene.Net.Documents.Document document = searcher.Doc(doc);
                // Get returns null when the field is not stored.
                return document.Get(fieldName);
            }
            finally
            {
                searcher.IndexReader.DecRef();
            }
        }

        /// <summary>
        /// Opens the index in the Index subfolder of path, creating the folder if needed; with
        /// create set the writer starts a new empty index in it.
        /// </summary>
        public void Initialize(bool create)
        {
            indexPath = Path.Combine(path, "Index");
            System.IO.Directory.CreateDirectory(indexPath);
            directory = FSDirectory.Open(new DirectoryInfo(indexPath));
            analyzer = new MelnotroSearchAnalyzer(LUCENE_VERSION);
            // UNLIMITED means fields are not cut short at a maximum number of terms while
            // indexing.
            writer = new IndexWriter(directory, analyzer, create, IndexWriter.MaxFieldLength.UNLIMITED);
        }

        /// <summary>
        /// Runs a caller-built query with no filter; all matches are collected before paging.
        /// </summary>
        public void RawQuery(Lucene.Net.Search.Query rawQuery,
                             SortSearchField[] sortFields,
                             int offset,
                             int pageSize,
                             out QueryResponseClass response)
        {
            DoRawQuery(rawQuery, null, CreateSort(sortFields), int.MaxValue, offset, pageSize, out response);
        }

        /// <summary>
        /// Builds the query from text and search fields, adds filters and sort, and pages the hits
        /// through DoRawQuery.
        /// </summary>
        public void Query(QueryRequestClass request, out QueryResponseClass response)
        {
            Lucene.Net.Search.Query query = CreateQuery(request.Query, request.FieldsToSearchIn);
            Filter filter = CreateFilter(request.Filters);
            Sort sort = CreateSort(request.SortFields);
            DoRawQuery(query, filter, sort, request.MaxCount, request.Offset, request.PageSize, out response);
        }

        /// <summary>
        /// Searches the given indexes together through one combined reader and builds each hit's
        /// result document with the index that owns the hit's AppType. The query and filter are
        /// built with this instance's schema and analyzer.
        /// </summary>
        public void MultiQuery(Index[] indexes,
                               QueryRequestClass request,
                               out QueryResponseClass response)
        {
            Lucene.Net.Search.Query query = CreateQuery(request.Query, request.FieldsToSearchIn);
            // Slots stay null until a reader is taken, so the finally block releases only the
            // references actually acquired.
            IndexReader[] idxReaders = new IndexReader[indexes.Length];
            System.Collections.Hashtable appTypesTable = new System.Collections.Hashtable();

            try
            {
                for (int l = 0; l < indexes.Length; l++)
                {
                    idxReaders[l] = indexes[l].GetIndexReader();
                    // Every index passed must have been created with app types, because
                    // indexAppTypes is null otherwise; when two indexes list the same app type,
                    // the later one wins.
                    for (int i = 0; i < indexes[l].indexAppTypes.Length; ++i)
                    {
                        string s = indexes[l].indexAppTypes[i];
                        appTypesTable[s] = indexes[l];
                    }
                }

                // Hit ids from this searcher are ids in the combined reader, and the offsets below
                // are read through that same reader.
                MultiReader mrd = new MultiReader(idxReaders);
                IndexSearcher searcher = new IndexSearcher(mrd);
                Filter filter = CreateFilter(request.Filters);

                Sort sort = CreateSort(request.SortFields);

                ScoreDoc[] hits;
                // As in DoRawQuery, a MaxCount of 0 collects just the hits needed for the page,
                // and Total counts only the collected hits.
                int n = request.MaxCount == 0 ? request.Offset + request.PageSize : request.MaxCount;
                if (sort == null)
                {
                    TopDocs topDocs = searcher.Search(query, filter, n);
                    hits = topDocs.ScoreDocs;
                }
                else
                {
                    searcher.SetDefaultFieldSortScoring(true, false);
                    TopFieldDocs topDocs = searcher.Search(query, filter, n, sort);
                    hits = topDocs.ScoreDocs;
                }

                response = new QueryResponseClass();
                response.Total = hits.Length;

                FieldQuery fieldQuery = new FieldQuery(query, true, true);

                List<ScoredDocument> docs = new List<ScoredDocument>();
                int maxIndex = request.Offset + request.PageSize;
                for (int i = request.Offset; i < hits.Length && i < maxIndex; ++i)
                {
                    ScoreDoc hit = hits[i];
                    Lucene.Net.Documents.Document hitDoc = searcher.Doc(hit.Doc);
                    // Every hit must have a stored AppType field, or the StringValue access fails.
                    var strAppType = hitDoc.GetField("AppType").StringValue;
                    // Hits whose AppType has no owning index are skipped, so a page can hold fewer
                    // than PageSize documents.
                    Index index = appTypesTable[strAppType] as Index;
                    if (index != null)
                    {
                        ScoredDocument scoredDoc = index.CreateDocumentFromLucene(searcher.IndexReader, fieldQuery, hit, hitDoc, request.FieldsToReturn);
                        docs.Add(scoredDoc);
                    }
                }

                response.Documents = docs.ToArray();
            }
            finally
            {
                // Each reader reference taken above is released whether the search succeeded or
                // threw.
                foreach (IndexReader idxReader in idxReaders)
                    if (idxReader != null)
                        idxReader.DecRef();
            }
        }

        /// <summary>
        /// Serves a search from the query cache. Unsorted hits, folder counts and facets are
        /// computed once per cache entry and reused until a write clears the cache; sorted hits are
        /// searched each time. Errors are returned inside the response instead of being thrown.
        /// </summary>
        public void QueryEx(QueryRequestClass request,
                            out QueryResponseClass response)
        {
            IndexSearcher searcher = null;
            try
            {
                searcher = new IndexSearcher(GetIndexReader());
                Sort sort = CreateSort(request.SortFields);

                // The cache key includes MaxCount, so cached hits for one entry were always
                // collected with the same n.
                CachedQuery cachedQuery = BuildSearchQueryEx(request.Query, request.Filters, request.MaxCount);

                // Unlike DoRawQuery, a MaxCount of 0 here collects every match.
                int n = request.MaxCount == 0 ? Int32.MaxValue : request.MaxCount;
                ScoreDoc[] hits;

                if (sort == null)
                {
                    // Cached hit ids come from the reader that was current when they were
                    // collected; each write path clears the cache.
                    hits = cachedQuery.cache_nonsorted_hits;
                    if (hits == null)
                    {
                        TopDocs topDocs = searcher.Search(cachedQuery.Query, n);
                        hits = topDocs.ScoreDocs;
                        cachedQuery.cache_nonsorted_hits = hits;
                    }
                }
                else
                {
                    // Scores are kept on field-sorted hits, but the sorted results themselves are
                    // not cached.
                    searcher.SetDefaultFieldSortScoring(true, false);

                    TopFieldDocs topDocs = searcher.Search(cachedQuery.Query, null, n, sort);
                    hits = topDocs.ScoreDocs;
                }

                response = new QueryResponseClass();
                // Total is the number of collected hits.
                response.Total = hits.Length;
                response.CatOnly = request.CatOnly;
                response.NoFacetRecalc = request.NoFacetRecalc;

                FieldQuery fieldQuery = new FieldQuery(cachedQuery.Query, true, true);

                List<ScoredDocument> docs = new List<ScoredDocument>();
                // In folder mode no documents are paged; instead each folder value is counted over
                // all hits.
                if (request.CatOnly)
                {
                    // Counts per folder are cached on the entry; a hit without the folder field is
                    // not counted.
                    Dictionary<string, int> foldersList = cachedQuery.cache_folders;
                    if (foldersList == null)
                    {
                        foldersList = new Dictionary<string, int>();

                        foreach (ScoreDoc hit in hits)
                        {
                            Lucene.Net.Documents.Document hitDoc = searcher.Doc(hit.Doc);
                            Lucene.Net.Documents.Field folder = hitDoc.GetField("FolderGUIDC623975962814A5FAAD7FA1CD85DA0DB");
                            if (folder != null)
                            {
                                if (foldersList.ContainsKey(folder.StringValue))
                                {
                                    foldersList[folder.StringValue]++;
                                }
                                else
                                {
                                    foldersList.Add(folder.StringValue, 1);
                                }
                            }
                        }
                        cachedQuery.cache_folders = foldersList;
                    }

                    // Each folder becomes a two-field result: the folder value under the folder
                    // field's name and its hit count under "Count".
                    foreach (var it in foldersList)
                    {
                        ScoredDocument scoredDoc = new ScoredDocument();

                        scoredDoc.Fields = new DocumentField[2];

                        scoredDoc.Fields[0] = new DocumentField();
                        scoredDoc.Fields[0].Name = "FolderGUIDC623975962814A5FAAD7FA1CD85DA0DB";
                        scoredDoc.Fields[0].Value = it.Key;

                        scoredDoc.Fields[1] = new DocumentField();
                        scoredDoc.Fields[1].Name = "Count";
                        scoredDoc.Fields[1].Value = it.Value.ToString();

                        docs.Add(scoredDoc);
                    }
                }
                else
                {
                    // The page end is cut at hits.Length, so an Offset past the end yields an
                    // empty page.
                    int maxIndex = request.Offset + request.PageSize;
                    if (hits.Length < maxIndex)
                        maxIndex = hits.Length;
                    for (int i = request.Offset; i < maxIndex; ++i)
                    {
                        ScoreDoc hit = hits[i];

                        // Passing a null field selector loads every stored field of the hit.
                        ScoredDocument scoredDoc = CreateDocumentFromLucene(searcher.IndexReader, fieldQuery, hit, searcher.Doc(hit.Doc, null), request.FieldsToReturn);
                        docs.Add(scoredDoc);
                    }
                }
                response.Documents = docs.ToArray();

                // Facets are computed only for a non-empty page of ordinary results, when the
                // request is group-aware and does not turn off recalculation.
                if (request.GroupAware
                    && (response.Documents.Length > 0)
                    && !request.CatOnly
                    && !request.NoFacetRecalc)
                {
                    // Facets are cached on the entry, so a later request with the same key gets
                    // the facets computed the first time.
                    List<Facet> facets = cachedQuery.cache_facets;
                    if (facets == null)
                    {
                        Dictionary<string, Dictionary<string, int>> facetsList = new Dictionary<string, Dictionary<string, int>>();

                        foreach (ScoreDoc hit in hits)
                        {
                            Lucene.Net.Documents.Document hitDoc = searcher.Doc(hit.Doc);
                            foreach (Lucene.Net.Documents.IFieldable f in hitDoc.GetFields())
                            {
                                // Any stored field whose name contains the fixed marker counts as
                                // a facet, unless the request ignores it; each value of the field
                                // adds one to that value's count.
                                if (f.Name.Contains("DD420E8DDD8B445E911A0601BB2B6D53")
                                  && !request.IgnoredFacet(f.Name))
                                {
                                    Dictionary<string, int> curFacet;
                                    if (facetsList.ContainsKey(f.Name))
                                    {
                                        curFacet = facetsList[f.Name];
                                    }
                                    else
                                    {
                                        // Once the cap on facet names is reached, a new name stops
                                        // the scan of the current document's fields; already known
                                        // facets keep counting until then.
                                        if (facetsList.Count >= c_max_facetsPerQuery)
                                        {
                                            break;
                                        }
                                        curFacet = new Dictionary<string, int>();
                                        facetsList.Add(f.Name, curFacet);
                                    }
                                    if (curFacet.ContainsKey(f.StringValue))
                                    {
                                        curFacet[f.StringValue]++;
                                    }
                                    else
                                    {
                                        // Past the per-facet cap, new values are not added, but
                                        // values already in the facet keep counting.
                                        if (curFacet.Count < c_max_hitsPerFacet)
                                        {
                                            curFacet.Add(f.StringValue, 1);
                                        }
                                    }
                                }
                            }

                            // Once the name cap is reached, remaining hits are not scanned at all.
                            if (facetsList.Count >= c_max_facetsPerQuery)
                            {
                                break;
                            }
                        }

                        facets = new List<Facet>();
                        foreach (KeyValuePair<string, Dictionary<string, int>> kvp in facetsList)
                        {
                            Facet facet = new Facet();
                            facet.FacetName = kvp.Key;
                            // TotalHitCount is the sum of the counted values, so values dropped by
                            // the cap are not included.
                            facet.TotalHitCount = 0;

                            List<FacetCounter> counters = new List<FacetCounter>();
                            foreach (KeyValuePair<string, int> kvp2 in kvp.Value)
                            {
                                counters.Add(new FacetCounter() { Value = kvp2.Key, Count = kvp2.Value });
                                facet.TotalHitCount += kvp2.Value;
                            }

                            facet.Counters = counters.ToArray();
                            facets.Add(facet);
                        }

                        cachedQuery.cache_facets = facets;
                    }

                    response.FacetedCounters = facets.ToArray();
                }
            }
            catch (Exception ex)
            {
                // Any failure becomes a response with one document whose single field "Exception"
                // holds the message, and Total 1, so callers must check for that field.
                response = new QueryResponseClass();
                response.Documents = new ScoredDocument[1];
                response.Documents[0] = new ScoredDocument();
                response.Documents[0].Fields = new DocumentField[1];
                response.Documents[0].Fields[0] = new DocumentField();
                response.Documents[0].Fields[0].Name = "Exception";
                response.Documents[0].Fields[0].Value = ex.Message;
                response.Total = 1;
            }
            finally
            {
                // searcher is null when taking the reader failed, and then there is no reference
                // to release.
                if (searcher != null)
                    searcher.IndexReader.DecRef();
            }
        }

        /// <summary>
        /// Lists every schema field whose name contains the facet marker, without counting hits; -1
        /// stands in place of a count.
        /// </summary>
        public void FetchAllParameters(QueryRequestClass request, out QueryResponseClass response)
        {
            List<Facet> facets = new List<Facet>();
            foreach (SchemaField field in schema.Fields)
            {
                if (field.Name.Contains("DD420E8DDD8B445E911A0601BB2B6D53"))
                {
                    facets.Add(new Facet() { FacetName = field.Name, TotalHitCount = -1 });
                }
            }

            response = new QueryResponseClass();
            response.FacetedCounters = facets.ToArray();
        }

        /// <summary>
        /// Clears the query cache, forces a garbage collection and reports the managed memory
        /// before and after.
        /// </summary>
        public string FlushCache()
        {
            long bmem = System.GC.GetTotalMemory(false);

            lock (q_cache)
                q_cache.Clear();

            System.GC.Collect();
            // Passing true waits for the collection to finish before measuring.
            long amem = System.GC.GetTotalMemory(true);

            return "Before: " + bmem.ToString() + " / After: " + amem.ToString();
        }

        public Schema Schema
        {
            get { return schema;}
        }

        /// <summary>
        /// Null when the index was created without app types.
        /// </summary>
        public string[] AppTypes
        {
            get { return indexAppTypes;}
        }

        public bool LogEnabled
        {
            get { return logEnabled; }
        }

        /// <summary>
        /// Deletes every document with the given key, commits, and drops the shared reader so
        /// searches stop returning it.
        /// </summary>
        public void RemoveDocument(string keyFieldValue)
        {
            lock (indexReaderSync)
            {
                // An analyzed key goes through the query parser and the analyzer; any other key is
                // matched exactly, by the same term that AddDocument replaces on.
                writer.DeleteDocuments(keyField.Index == FieldIndex.Index && keyField.FieldType == FieldType.TextType
                    ? CreateQueryParser(LUCENE_VERSION, keyField.Name, analyzer).Parse(keyFieldValue)
                    : new TermQuery(CreateKeyTerm(keyFieldValue)));
                // The delete and commit run under the same lock as adds, so they never interleave
                // with other writer calls.
                writer.Commit();
            }
            InvalidateIndexReader();
        }

        /// <summary>
        /// One cache entry of BuildSearchQueryEx: the built query plus results that QueryEx fills
        /// in the first time each is needed.
        /// </summary>
        private class CachedQuery
        {
            public BooleanQuery Query;
            /// <summary>
            /// Number of lookups of this entry, counting the one that created it; the entry with
            /// the lowest value is evicted first.
            /// </summary>
            public int HitCount;
            /// <summary>
            /// Null until QueryEx computes them; the three result fields are only reset by clearing
            /// the whole cache.
            /// </summary>
            public List<Facet> cache_facets;
            public ScoreDoc[] cache_nonsorted_hits;
            public Dictionary<string, int> cache_folders;
        }
    }
}
