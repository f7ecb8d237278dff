using NUnit.Framework;
using SearchEngine;

namespace SearchEngine.Tests
{
    public class ManagerTests
    {
        private static readonly Manager manager = Manager.Instance;

        /// <summary>
        /// Creates an index named for the calling test, dropping what an earlier run left.
        /// </summary>
        internal static void CreateIndex(string indexName, params SchemaField[] fields)
        {
            manager.DeleteIndex(indexName);
            Assert.IsTrue(manager.AddIndex(indexName, new Schema { Fields = fields }, false));
        }

        internal static Document Doc(params string[] namesAndValues)
        {
            var fields = new DocumentField[namesAndValues.Length / 2];
            for (int i = 0; i < fields.Length; i++)
                fields[i] = new DocumentField(namesAndValues[2 * i], namesAndValues[2 * i + 1]);
            return new Document { Fields = fields };
        }

        internal static string[] Keys(ScoredDocument[] documents)
        {
            return System.Array.ConvertAll(documents ?? new ScoredDocument[0], d => d.Fields[0].Value);
        }

        [Test]
        public void AddIndexAddDocumentsAndQueryByWordAndByInt()
        {
            CreateIndex("basic",
                new SchemaField("Id", true, FieldType.TextType, FieldStore.Store, FieldIndex.IndexNoAnalyze),
                new SchemaField("Text", FieldType.TextType, FieldStore.Store, FieldIndex.Index),
                new SchemaField("Count", FieldType.IntegerType, FieldStore.Store, FieldIndex.Index));
            manager.AddDocument("basic", Doc("Id", "a", "Text", "The quick brown fox", "Count", "5"));
            manager.AddDocument("basic", Doc("Id", "b", "Text", "A lazy dog", "Count", "7"));

            QueryResponseClass response;
            manager.Query("basic", new QueryRequestClass { Query = "fox", FieldsToSearchIn = new[] { "Text" }, PageSize = 10 }, out response);
            CollectionAssert.AreEqual(new[] { "a" }, Keys(response.Documents));

            manager.Query("basic", new QueryRequestClass { Query = "7", FieldsToSearchIn = new[] { "Count" }, PageSize = 10 }, out response);
            CollectionAssert.AreEqual(new[] { "b" }, Keys(response.Documents));
        }
    }
}
