/*
 * NUnit tests drive the Manager singleton through index creation, adding and removing documents,
 * queries, cache flushing, closing and deleting, plugin reload, logging, and persistence across a
 * restart. A setup fixture deletes the indices folder once, before the tests of this namespace
 * run. All tests then share the one Manager.Instance, so each works on an index with a name of its
 * own. The other test classes reach the static helpers CreateIndex, Doc and Keys, and the Key and
 * Text fields, through using static. The restart test runs the service twice, each time in a fresh
 * application domain over a separate folder, so its state never meets the shared manager.
 */
using System;
using System.IO;
using NUnit.Framework;

namespace SearchEngine.Tests
{
    [SetUpFixture]
    public class CleanIndexFolder
    {
        /// <summary>
        /// Every run starts from no indices: the folder is dropped before the manager first reads it.
        /// </summary>
        [OneTimeSetUp]
        public void DropIndices()
        {
            if (System.IO.Directory.Exists("indices"))
                System.IO.Directory.Delete("indices", true);
        }
    }

    public class ManagerTests
    {
        /// <summary>
        /// Index state lives in this singleton for the whole run and is never reset between tests,
        /// which is why every test picks an index name no other test uses.
        /// </summary>
        private static readonly Manager manager = Manager.Instance;
        /// <summary>
        /// The true argument is the flag that the schema of the "nokey" index lacks, and that index
        /// is refused with InvalidDataException.
        /// </summary>
        internal static readonly SchemaField Key = new SchemaField("Id", true, FieldType.TextType, FieldStore.Store, FieldIndex.IndexNoAnalyze);
        internal static readonly SchemaField Text = new SchemaField("Text", FieldType.TextType, FieldStore.Store, FieldIndex.Index);

        internal static void CreateIndex(string indexName, params SchemaField[] fields)
        {
            // Fails the calling test unless AddIndex reports success, so a name already taken in
            // the shared manager shows up at once.
            Assert.IsTrue(manager.AddIndex(indexName, new Schema { Fields = fields }, false));
        }

        internal static Document Doc(params string[] namesAndValues)
        {
            // Arguments come as name, value pairs, so six strings give three fields; integer
            // division drops an odd trailing name, as five strings give two fields.
            var fields = new DocumentField[namesAndValues.Length / 2];
            for (int i = 0; i < fields.Length; i++)
                fields[i] = new DocumentField(namesAndValues[2 * i], namesAndValues[2 * i + 1]);
            return new Document { Fields = fields };
        }

        internal static string[] Keys(ScoredDocument[] documents)
        {
            // A null Documents array yields no keys rather than an exception. Each key is read
            // from the first returned field, which these tests take to be Id.
            return System.Array.ConvertAll(documents ?? new ScoredDocument[0], d => d.Fields[0].Value);
        }

        [Test]
        public void AddIndexAddDocumentsAndQueryByWordAndByInt()
        {
            // Count is an integer field, so the second query below checks that integers can be
            // searched by their text, "7".
            CreateIndex("basic", Key, Text,
                new SchemaField("Count", FieldType.IntegerType, FieldStore.Store, FieldIndex.Index));
            manager.AddDocument("basic", Doc("Id", "a", "Text", "The quick brown fox", "Count", "5"));
            manager.AddDocument("basic", Doc("Id", "b", "Text", "A lazy dog", "Count", "7"));

            QueryResponseClass response;
            manager.Query("basic", new QueryRequestClass { Query = "fox", FieldsToSearchIn = new[] { "Text" }, PageSize = 10 }, out response);
            CollectionAssert.AreEqual(new[] { "a" }, Keys(response.Documents));

            manager.Query("basic", new QueryRequestClass { Query = "7", FieldsToSearchIn = new[] { "Count" }, PageSize = 10 }, out response);
            CollectionAssert.AreEqual(new[] { "b" }, Keys(response.Documents));
        }
    
        [Test]
        public void InvalidInputsAreRefused()
        {
            // Four refusals in turn: an empty index name, a schema without a key field, a query on
            // an index that does not exist, and a query that names no fields to search in.
            Assert.Throws<InvalidOperationException>(() => manager.AddIndex("", new Schema { Fields = new[] { Key } }, false));
            Assert.Throws<InvalidDataException>(() => manager.AddIndex("nokey", new Schema { Fields = new[] { Text } }, false));
            QueryResponseClass response;
            Assert.Throws<ArgumentException>(() => manager.Query("missing", new QueryRequestClass { Query = "x", FieldsToSearchIn = new[] { "Text" } }, out response));
            CreateIndex("refusing", Key, Text);
            var e = Assert.Throws<InvalidOperationException>(() => manager.Query("refusing", new QueryRequestClass { Query = "x", PageSize = 1 }, out response));
            // The message must be exactly the library's constant, not just any
            // InvalidOperationException.
            Assert.AreEqual(Strings.cMissingSearchFields, e.Message);
        }

        [Test]
        public void RemoveDocumentFlushCacheCloseAndDeleteIndex()
        {
            CreateIndex("gone", Key, Text);
            manager.AddDocuments("gone", new[] { Doc("Id", "1", "Text", "one"), Doc("Id", "2", "Text", "two") });
            // Trace of the count: two documents, minus key "1", leaves 1; adding two more and
            // removing "Key A" leaves 2. That shows a key containing a space is matched as a whole
            // value.
            manager.RemoveDocument("gone", "1");
            Assert.AreEqual(1, manager.DocumentCount("gone"));
            manager.AddDocuments("gone", new[] { Doc("Id", "Key A", "Text", "one"), Doc("Id", "Key B", "Text", "two") });
            manager.RemoveDocument("gone", "Key A");
            Assert.AreEqual(2, manager.DocumentCount("gone"));
            // FlushCache answers with a report beginning "Before: ".
            StringAssert.StartsWith("Before: ", manager.FlushCache("gone"));
            manager.CloseIndex("gone");
            Assert.IsTrue(manager.DeleteIndex("gone"));
            // After deletion the manager no longer knows the index and its folder under indices is
            // gone from disk.
            Assert.IsFalse(manager.IndexExists("gone"));
            Assert.IsFalse(Directory.Exists("indices/gone"));
        }

        [Test]
        public void AnIntegerKeyReplacesAndRemovesItsDocument()
        {
            // The key field here is an integer, so replacement and removal by key are checked for
            // numbers too.
            CreateIndex("numbered", new SchemaField("Id", true, FieldType.IntegerType, FieldStore.Store, FieldIndex.IndexNoAnalyze), Text);
            manager.AddDocument("numbered", Doc("Id", "7", "Text", "first"));
            manager.AddDocument("numbered", Doc("Id", "7", "Text", "second"));
            // A second add with key 7 replaces the first document, leaving one rather than two.
            Assert.AreEqual(1, manager.DocumentCount("numbered"));
            manager.RemoveDocument("numbered", "7");
            Assert.AreEqual(0, manager.DocumentCount("numbered"));
        }

        [Test]
        public void ReadersOfEarlierWritesAreClosed()
        {
            CreateIndex("written", Key, Text);
            QueryResponseClass response;
            // Each round writes and then queries, so a fresh reader is needed three times over.
            for (int i = 0; i < 3; i++)
            {
                manager.AddDocument("written", Doc("Id", i.ToString(), "Text", "word"));
                manager.Query("written", new QueryRequestClass { Query = "word", FieldsToSearchIn = new[] { "Text" }, PageSize = 1 }, out response);
            }
            // An earlier reader left open maps the same segment files again, or files merged away.
            var mapped = System.Array.FindAll(File.ReadAllLines("/proc/self/maps"), l => l.Contains(Path.GetFullPath("indices/written")));
            // The path starts at the first slash of each line of /proc/self/maps, a Linux-only
            // file. A path listed twice means two readers map the same file.
            CollectionAssert.AllItemsAreUnique(System.Array.ConvertAll(mapped, l => l.Substring(l.IndexOf('/'))));
            // The kernel marks a mapping whose file has been unlinked with the suffix "(deleted)".
            Assert.IsEmpty(System.Array.FindAll(mapped, l => l.EndsWith("(deleted)")));
        }

        [Test]
        public void ReloadPluginsWithNoneConfigured()
        {
            // The test configuration names no plugins, so the reload answers with an empty plugins
            // element.
            Assert.AreEqual("<plugins count=\"0\"/>", manager.LoadPlugins(true));
        }

        [Test]
        public void LogMessagesReachTheLogFile()
        {
            manager.LogMessage("CloseIndex: audit");
            // FileShare.ReadWrite lets this read open the log while another handle still has it
            // open for writing.
            using (var reader = new StreamReader(new FileStream("search.log", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                StringAssert.Contains("CloseIndex: audit", reader.ReadToEnd());
        }

        /// <summary>
        /// One run of the service: a manager of its own in an application domain of its own, over
        /// its own folder.
        /// </summary>
        public class ServiceRun : MarshalByRefObject
        {
            /// <summary>
            /// The copied configuration replaces the quoted "indices" value with "restart",
            /// pointing the new domain's manager at its own folder. ServiceRun derives from
            /// MarshalByRefObject, so Run executes inside that domain and only the string array
            /// crosses back. Unloading the domain in the finally block drops that domain's
            /// Manager.Instance, which stands for stopping the service.
            /// </summary>
            public static string[] InNewDomain(bool first)
            {
                var config = File.ReadAllText(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Replace("\"indices\"", "\"restart\"");
                File.WriteAllText("restart.config", config);
                var domain = AppDomain.CreateDomain("restart", null, new AppDomainSetup {
                    ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = Path.GetFullPath("restart.config") });
                try
                {
                    return ((ServiceRun)domain.CreateInstanceAndUnwrap(typeof(ServiceRun).Assembly.FullName, typeof(ServiceRun).FullName)).Run(first);
                }
                finally
                {
                    AppDomain.Unload(domain);
                }
            }

            public string[] Run(bool first)
            {
                // The first run stores a document with a field "Brought" that the schema does not
                // declare, then closes the index. The second run, with a new manager, must still
                // find that document through that field.
                if (first)
                {
                    CreateIndex("kept", Key, Text);
                    Manager.Instance.AddDocument("kept", Doc("Id", "1", "Brought", "extra"));
                    Manager.Instance.CloseIndex("kept");
                    return null;
                }
                QueryResponseClass response;
                Manager.Instance.Query("kept", new QueryRequestClass { Query = "extra", FieldsToSearchIn = new[] { "Brought" }, PageSize = 10 }, out response);
                return Keys(response.Documents);
            }
        }

        [Test]
        public void IndicesAndTheFieldsDocumentsBroughtComeBackAfterRestart()
        {
            // The restart folder is cleared so the first run starts with no indices there,
            // whatever earlier runs left.
            if (Directory.Exists("restart"))
                Directory.Delete("restart", true);
            ServiceRun.InNewDomain(true);
            CollectionAssert.AreEqual(new[] { "1" }, ServiceRun.InNewDomain(false));
        }
    }
}
