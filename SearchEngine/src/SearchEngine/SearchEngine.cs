/*
 * Shared definitions for the search engine: enums for query occurrence, sort direction, field
 * indexing/storage/term-vector options, returned field parts and field value types; message
 * templates; a sort-field descriptor; and the plugin contract. A plugin gets a configuration table
 * and the Manager in Init and reports success as a bool. Action takes an opaque state object,
 * Terminate releases the plugin, and InfoString describes it.
 */
using System;
using System.Collections;

namespace SearchEngine
{
    public enum SearchConditionOccur { MUST, SHOULD, MUST_NOT }
    public enum SortOrder { Asc, Desc }
    public enum FieldIndex { NoIndex, Index, IndexNoAnalyze, IndexNoAnalyzeNoNorms }
    public enum FieldStore { NoStore, Store }
    public enum FieldTermVector { NoVector, Vector }
    public enum ReturnFieldPart { Value, Offsets, ValueAndOffsets }
    public enum FieldType { IntegerType, DoubleType, DateTimeType, TextType, Unknown }

    /// <summary>
    /// Templates with a {0} placeholder take one String.Format argument; KeyFieldAlreadyDefined
    /// takes two, the existing key field and then the duplicate one.
    /// </summary>
    public static class Strings
    {
        public const string cInvalidIndexName = "Invalid index name '{0}'";
        public const string cInvalidFieldName = "Invalid field name '{0}'";
        public const string cInvalidFieldType = "Invalid field type '{0}'";
        public const string cInvalidFilterField = "Invalid field type for filtering '{0}'";
        public const string cInvalidNumericFieldVector = "Numeric fields cannot be vectored. Error in field '{0}'";
        public const string FieldMustHaveName = "Field must have name";
        public const string KeyFieldAlreadyDefined = "Key field already defined in field '{0}. Duplicate field is '{1}'";
        public const string KeyIsNotDefined = "Key field is not defined in schema";
        public const string cKeyFieldMustBeIndexed = "Key field must be indexed";
        public const string cMissingSearchFields = "Search fields are not set";
    }


    public class SortSearchField
    {
        private string name;
        private SortOrder order;

        /// <summary>
        /// Leaves Name null, and Order at Asc because Asc is the enum's first and default member.
        /// </summary>
        public SortSearchField()
        { }

        /// <summary>
        /// A name given without a direction sorts ascending.
        /// </summary>
        public SortSearchField(string name)
            : this(name, SortOrder.Asc) { }

        public SortSearchField(string name, SortOrder order)
        {
            this.name = name;
            this.order = order;
        }

        public string Name { get { return name; } set { name = value; } }
        public SortOrder Order { get { return order; } set { order = value; } }
    }

    public interface SearchEnginePlugin
    {
        bool Init(Hashtable config, Manager searchManager);
        void Action(object state);
        void Terminate();
        string InfoString();
    }

}
