/*
 * Tests of the query paths share one catalog index, built once for the class, and two one-document
 * indices, shopa and shopb. The catalog has six declared fields and three documents that also
 * bring a Color field absent from the schema. Query searches named fields; QueryEx is called
 * without them and adds facet counts, folder grouping and a cap on hits; QueryRaw takes a tree of
 * boolean conditions; MultiQuery merges several indices. Other tests go through SoapService, read
 * the Requests table that queries write to, and call the library directly. No test changes the
 * catalog after setup, so every expected key follows from the three documents alone.
 */
using System.Linq;
using Melnotro.DxpAppServer.Search;
using NUnit.Framework;
using static SearchEngine.Tests.ManagerTests;

namespace SearchEngine.Tests
{
    /// <summary>
    /// The query jobs over one catalog: three documents, a facet field that the documents bring.
    /// </summary>
    public class QueryTests
    {
        internal const string Text = "TextC623975962814A5FAAD7FA1CD85DA0DB";
        internal const string Folder = "FolderGUIDC623975962814A5FAAD7FA1CD85DA0DB";
        /// <summary>
        /// No schema field has this name; only the documents bring it. It is the one facet that
        /// QueryEx and FetchAllParameters report.
        /// </summary>
        internal const string Color = "ColorDD420E8DDD8B445E911A0601BB2B6D53";
        private static readonly Manager manager = Manager.Instance;

        [OneTimeSetUp]
        public void CreateCatalog()
        {
            CreateIndex("catalog",
                new SchemaField("Id", true, FieldType.TextType, FieldStore.Store, FieldIndex.IndexNoAnalyze),
                new SchemaField("Name", FieldType.TextType, FieldStore.Store, FieldIndex.Index, FieldTermVector.Vector),
                new SchemaField("Count", FieldType.IntegerType, FieldStore.Store, FieldIndex.IndexNoAnalyze),
                new SchemaField("Price", FieldType.DoubleType, FieldStore.Store, FieldIndex.Index),
                new SchemaField(Text, FieldType.TextType, FieldStore.Store, FieldIndex.Index),
                new SchemaField(Folder, FieldType.TextType, FieldStore.Store, FieldIndex.IndexNoAnalyze));
            manager.AddDocuments("catalog", new[] {
                Doc("Id", "1", "Name", "red apple pie", "Count", "3", "Price", "1.5", Text, "red apple pie", Folder, "fruit", Color, "red"),
                Doc("Id", "2", "Name", "green apple", "Count", "5", "Price", "2.25", Text, "green apple", Folder, "fruit", Color, "green"),
                Doc("Id", "3", "Name", "red car", "Count", "5", "Price", "100", Text, "red car", Folder, "vehicles", Color, "red") });
            // The fourth AddIndex argument, a or b, matches the AppType value carried by that
            // index's only document.
            foreach (var shop in new[] { "a", "b" })
            {
                manager.AddIndex("shop" + shop, new Schema { Fields = new[] { Key, ManagerTests.Text,
                    new SchemaField("AppType", FieldType.TextType, FieldStore.Store, FieldIndex.IndexNoAnalyze) } }, false, shop);
                manager.AddDocument("shop" + shop, Doc("Id", shop, "Text", "phone " + shop, "AppType", shop));
            }
        }

        /// <summary>
        /// Searches Name only and sorts by Id ascending, so the expected key orders below do not
        /// depend on score.
        /// </summary>
        private static QueryResponseClass Query(string query, params DocumentField[] filters)
        {
            QueryResponseClass response;
            manager.Query("catalog", new QueryRequestClass { Query = query, FieldsToSearchIn = new[] { "Name" }, Filters = filters,
                SortFields = new[] { new SortSearchField("Id") }, PageSize = 10 }, out response);
            return response;
        }

        [Test]
        public void QueryFiltersOnTextIntAndDoubleFields()
        {
            // "red" is in the Name of documents 1 and 3; the Color filter red keeps both.
            CollectionAssert.AreEqual(new[] { "1", "3" }, Keys(Query("red", new DocumentField(Color, "red")).Documents));
            // "apple" hits 1 and 2; Count 5 keeps only 2.
            CollectionAssert.AreEqual(new[] { "2" }, Keys(Query("apple", new DocumentField("Count", "5")).Documents));
            // A comma list matches any of its values: "red" hits 1 (Count 3) and 3 (Count 5), and
            // both stay.
            CollectionAssert.AreEqual(new[] { "1", "3" }, Keys(Query("red", new DocumentField("Count", "3,5")).Documents));
            // Filters on different fields must all hold: Price 100 leaves only 3, which is also
            // red.
            CollectionAssert.AreEqual(new[] { "3" }, Keys(Query("red", new DocumentField("Price", "100"), new DocumentField(Color, "red")).Documents));
        }

        [Test]
        public void QuerySortsPagesAndReturnsOffsets()
        {
            QueryResponseClass response;
            // "red" hits 1 (Price 1.5) and 3 (Price 100). Sorted by descending price that is 3, 1,
            // and Offset 1 with PageSize 1 returns just 1.
            manager.Query("catalog", new QueryRequestClass { Query = "red", FieldsToSearchIn = new[] { "Name", Text },
                SortFields = new[] { new SortSearchField("Price", SortOrder.Desc) }, Offset = 1, PageSize = 1 }, out response);
            // Total counts every hit, not just the page returned.
            Assert.AreEqual(2, response.Total);
            CollectionAssert.AreEqual(new[] { "1" }, Keys(response.Documents));

            var field = Query("car").Documents.Single().Fields.Single(f => f.Name == "Name");
            // In "red car" the word "car" starts at character 4 and is 3 long. Name is declared
            // with term vectors, which is where offsets can come from.
            Assert.AreEqual(4, field.Offsets.Single().Offset);
            Assert.AreEqual(3, field.Offsets.Single().Length);
        }

        [Test]
        public void QueryExCountsFacetsAndFolders()
        {
            QueryResponseClass response;
            var request = new QueryRequestClass { Query = "apple", GroupAware = true, PageSize = 10,
                FieldsToReturn = new[] { new ReturnField { Name = "Id", ReturnPart = ReturnFieldPart.Value } } };
            manager.QueryEx("catalog", request, out response);
            Assert.AreEqual(2, response.Total);
            // FieldsToReturn keeps only Id in each returned document.
            Assert.AreEqual(1, response.Documents[0].Fields.Length);
            var facet = response.FacetedCounters.Single();
            Assert.AreEqual(Color, facet.FacetName);
            Assert.AreEqual(2, facet.TotalHitCount);
            // Of the two apple documents one is red and one is green, so the facet has 2 hits over
            // those two values.
            CollectionAssert.AreEquivalent(new[] { "red", "green" }, facet.Counters.Select(c => c.Value));

            request.IgnoreFacets = new[] { new Facet { FacetName = Color } };
            request.Query = "pie";
            manager.QueryEx("catalog", request, out response);
            // With Color ignored, "pie" returns no facet at all.
            Assert.IsEmpty(response.FacetedCounters);

            // Two filters on the same field let either value through, so both apple documents
            // still hit.
            request.Filters = new[] { new DocumentField(Color, "green"), new DocumentField(Color, "red") };
            request.Query = "apple";
            request.CatOnly = true;
            manager.QueryEx("catalog", request, out response);
            // With CatOnly, each result is a folder: its first field is the Folder value and its
            // second the count of hits in it, so fruit holds 2.
            var folder = response.Documents.Single();
            Assert.AreEqual("fruit", folder.Fields[0].Value);
            Assert.AreEqual("2", folder.Fields[1].Value);

            request.Filters = new[] { new DocumentField(Color, "green") };
            request.CatOnly = false;
            manager.QueryEx("catalog", request, out response);
            CollectionAssert.AreEqual(new[] { "2" }, Keys(response.Documents));

            request.Filters = null;
            // MaxCount 1 caps Total at 1; 0 removes the cap and Total is 2 again.
            request.MaxCount = 1;
            manager.QueryEx("catalog", request, out response);
            Assert.AreEqual(1, response.Total);
            request.MaxCount = 0;
            manager.QueryEx("catalog", request, out response);
            Assert.AreEqual(2, response.Total);
        }

        [Test]
        public void QueryDBGRunsQueryExWithFacets()
        {
            var response = new SoapService().QueryDBG("red", "catalog", 0, 10, "", false, false);
            CollectionAssert.AreEquivalent(new[] { "1", "3" }, Keys(response.Documents));
            // Both red documents carry Color red, so the single facet has one counter of 2.
            Assert.AreEqual(2, response.FacetedCounters.Single().Counters.Single().Count);
        }

        [Test]
        public void QueryRawCombinesStrictAndWildcardItemsAndSorts()
        {
            var condition = new SearchConditionBooleanQuery();
            // Strict Color equals red is required; sorted by descending Id this gives 3, 1.
            condition.Items.Add(new SearchConditionBooleanQueryItem { Item = new SearchConditionStrictQuery(Color, "red"), Occur = SearchConditionOccur.MUST });
            QueryResponseClass response;
            manager.QueryRaw("catalog", condition, new[] { new SortSearchField("Id", SortOrder.Desc) }, 0, 10, out response);
            CollectionAssert.AreEqual(new[] { "3", "1" }, Keys(response.Documents));

            // Excluding folders matching the wildcard "veh" is expected to drop document 3, whose
            // folder is vehicles.
            condition.Items.Add(new SearchConditionBooleanQueryItem { Item = new SearchConditionWildcardQuery(Folder, "veh"), Occur = SearchConditionOccur.MUST_NOT });
            manager.QueryRaw("catalog", condition, null, 0, 10, out response);
            CollectionAssert.AreEqual(new[] { "1" }, Keys(response.Documents));

            // The expected parameter is "Color", not the full Color field name used in the
            // condition.
            CollectionAssert.AreEqual(new[] { "Color" }, new SoapService().GetParametersByRawQuery("catalog", condition));
        }

        [Test]
        public void MultiQueryReturnsHitsOfEachIndexByAppType()
        {
            QueryResponseClass response;
            manager.MultiQuery(new[] { "shopa", "shopb" }, new QueryRequestClass { Query = "phone", FieldsToSearchIn = new[] { "Text" },
                SortFields = new[] { new SortSearchField("Id") }, PageSize = 10 }, out response);
            // One document from each index, sorted by Id, gives a then b.
            CollectionAssert.AreEqual(new[] { "a", "b" }, Keys(response.Documents));
        }

        [Test]
        public void QueryQueryExAndMultiQueryWriteOneRowPerIndexToTheDatabase()
        {
            // A new UserGUID keeps this test's rows apart from any that earlier runs wrote to the
            // Requests table.
            var user = System.Guid.NewGuid().ToString();
            QueryResponseClass response;
            manager.Query("catalog", new QueryRequestClass { Query = "apple", FieldsToSearchIn = new[] { "Name" }, PageSize = 1, AppName = "tests", UserGUID = user }, out response);
            manager.QueryEx("catalog", new QueryRequestClass { Query = "car", PageSize = 1, AppName = "tests", UserGUID = user }, out response);
            manager.MultiQuery(new[] { "shopa", "shopb" }, new QueryRequestClass { Query = "phone", FieldsToSearchIn = new[] { "Text" }, PageSize = 1, AppName = "tests", UserGUID = user }, out response);

            var rows = new System.Collections.Generic.List<string>();
            using (var connection = new MySql.Data.MySqlClient.MySqlConnection(new Models.DBConfig().ConnectionString()))
            using (var command = new MySql.Data.MySqlClient.MySqlCommand("SELECT IndexName, Query, AppName FROM Requests WHERE UserGUID = @user ORDER BY ID", connection))
            {
                connection.Open();
                command.Parameters.AddWithValue("@user", user);
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        rows.Add(reader.GetString(0) + " " + reader.GetString(1) + " " + reader.GetString(2));
            }
            // MultiQuery writes one row per index it searched, so three calls give four rows, read
            // back in ID order.
            CollectionAssert.AreEqual(new[] { "catalog apple tests", "catalog car tests", "shopa phone tests", "shopb phone tests" }, rows);
        }

        [Test]
        public void FetchAllParametersListsFacetFieldsOfTheSchema()
        {
            QueryResponseClass response;
            // An empty request is enough here; the facet names come from the schema.
            manager.FetchAllParameters("catalog", new QueryRequestClass(), out response);
            Assert.AreEqual(Color, response.FacetedCounters.Single().FacetName);
            // The count is -1 here, unlike the QueryEx facet, which reported its hits.
            Assert.AreEqual(-1, response.FacetedCounters.Single().TotalHitCount);
        }

        [Test]
        public void LibraryCallsAnswer()
        {
            // Only document 1 has "pie" in Name; no document has "plum".
            Assert.IsTrue(manager.CheckFieldValueExists("catalog", new DocumentField("Name", "pie")));
            Assert.IsFalse(manager.CheckFieldValueExists("catalog", new DocumentField("Name", "plum")));
            Assert.AreEqual(3, manager.DocumentCount("catalog"));
            // The Count values are 3, 5 and 5, and the expected last value is "5".
            Assert.AreEqual("5", manager.GetIndex("catalog").GetLastValue("Count", FieldType.IntegerType));
        }
    }
}
