// Stand-in for Lucene.Net 3.0.3 (not served here): Lucene.Net.Documents. Fields are kept as given
// and turned into Lucene.Net 4.8 fields when the document is written, since numeric values are set
// after the field was added.
extern alias L4;
using System.Collections.Generic;
using System.Globalization;
using L4Documents = L4::Lucene.Net.Documents;

namespace Lucene.Net.Documents
{
    public interface IFieldable
    {
        string Name { get; }
        string StringValue { get; }
    }

    public abstract class AbstractField : IFieldable
    {
        public string Name { get; protected set; }
        public abstract string StringValue { get; }
        internal abstract IEnumerable<L4Documents.Field> ToLucene();
    }

    public class Field : AbstractField
    {
        public enum Store { NO, YES }
        public enum Index { NO, ANALYZED, NOT_ANALYZED, NOT_ANALYZED_NO_NORMS, ANALYZED_NO_NORMS }
        public enum TermVector { NO, WITH_POSITIONS_OFFSETS }

        private readonly string value;
        private readonly L4Documents.FieldType type = new L4Documents.FieldType();

        /// <summary>
        /// The constructor makes no checks, so it accepts a field that is neither stored nor
        /// indexed, or one with term vectors that is not indexed; Lucene.Net 3.0.3 throws
        /// ArgumentException in both cases.
        /// </summary>
        public Field(string name, string value, Store store, Index index, TermVector termVector)
        {
            Name = name;
            this.value = value;
            type.IsStored = store == Store.YES;
            type.IsIndexed = index != Index.NO;
            type.IsTokenized = index == Index.ANALYZED || index == Index.ANALYZED_NO_NORMS;
            type.OmitNorms = index == Index.NOT_ANALYZED_NO_NORMS || index == Index.ANALYZED_NO_NORMS;
            type.StoreTermVectors = type.StoreTermVectorPositions = type.StoreTermVectorOffsets =
                termVector == TermVector.WITH_POSITIONS_OFFSETS;
        }

        public override string StringValue
        {
            get { return value; }
        }

        internal override IEnumerable<L4Documents.Field> ToLucene()
        {
            yield return new L4Documents.Field(Name, value, type);
        }
    }

    public class NumericField : AbstractField
    {
        private readonly int precisionStep;
        private readonly bool store;
        private readonly bool index;
        private object value;

        public NumericField(string name, int precisionStep, Field.Store store, bool index)
        {
            Name = name;
            this.precisionStep = precisionStep;
            this.store = store == Field.Store.YES;
            this.index = index;
        }

        public NumericField SetIntValue(int value)
        {
            this.value = value;
            return this;
        }

        public NumericField SetDoubleValue(double value)
        {
            this.value = value;
            return this;
        }

        public override string StringValue
        {
            get { return value == null ? null : System.Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        internal override IEnumerable<L4Documents.Field> ToLucene()
        {
            if (index)
            {
                var type = new L4Documents.FieldType
                {
                    IsIndexed = true,
                    IsTokenized = true,
                    OmitNorms = true,
                    IndexOptions = L4::Lucene.Net.Index.IndexOptions.DOCS_ONLY,
                    NumericPrecisionStep = precisionStep
                };
                if (value is int)
                {
                    type.NumericType = L4Documents.NumericType.INT32;
                    yield return new L4Documents.Int32Field(Name, (int)value, type);
                }
                else
                {
                    type.NumericType = L4Documents.NumericType.DOUBLE;
                    yield return new L4Documents.DoubleField(Name, (double)value, type);
                }
            }
            if (store)
                yield return new L4Documents.StoredField(Name, StringValue);
        }
    }

    /// <summary>
    /// Only ever passed as null: all stored fields are loaded.
    /// </summary>
    public abstract class FieldSelector
    {
    }

    public class Document
    {
        private readonly List<IFieldable> fields = new List<IFieldable>();

        public void Add(IFieldable field)
        {
            fields.Add(field);
        }

        public Field GetField(string name)
        {
            return fields.Find(f => f.Name == name) as Field;
        }

        public string Get(string name)
        {
            var field = fields.Find(f => f.Name == name);
            return field == null ? null : field.StringValue;
        }

        public IList<IFieldable> GetFields()
        {
            return fields;
        }

        internal L4Documents.Document ToLucene()
        {
            var doc = new L4Documents.Document();
            foreach (AbstractField field in fields)
                foreach (var luceneField in field.ToLucene())
                    doc.Add(luceneField);
            return doc;
        }

        /// <summary>
        /// A document read back from the index holds its stored values as text fields.
        /// </summary>
        internal static Document FromLucene(L4Documents.Document stored)
        {
            var doc = new Document();
            foreach (var field in stored.Fields)
                doc.Add(new Field(field.Name, field.GetStringValue(CultureInfo.InvariantCulture), Field.Store.YES, Field.Index.NO, Field.TermVector.NO));
            return doc;
        }
    }
}
