/*
 * Keeps one process-wide registry of named search indexes, stores their definitions in Config.xml
 * under a configured base folder, and sends each index operation to the matching Index object. The
 * lazily created singleton reads the base path and plugin settings, loads the saved indexes and
 * starts the plugins, all in its constructor. Plugins run on a background thread that queues each
 * plugin's Action on the thread pool and then waits on an event. The query methods call
 * LoadPlugins(false), which rebuilds the plugin set when it is two hours old or its thread has
 * died. Adding or deleting an index, or a schema that grows, rewrites the whole config file under
 * syncRoot, and text queries are also recorded to a database through DBConfig.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Configuration;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using SearchEngine.Models;

namespace SearchEngine
{

    public class Manager
    {
        public const string cLocalCredentialsIniFileName = "C:\\Cynovio\\System\\LocalCredentials.ini";

        /// <summary>
        /// A Lazy built from only a factory uses the thread-safe ExecutionAndPublication mode, so
        /// concurrent first reads of Instance still construct a single Manager.
        /// </summary>
        private static Lazy<Manager> instance;

        public static Manager Instance
        {
            get { return instance.Value; }
        }

        private readonly log4net.ILog log = log4net.LogManager.GetLogger("Logger");
        /// <summary>
        /// Serializes reads and writes of Config.xml so a save never overlaps a load.
        /// </summary>
        private object syncRoot = new object();
        /// <summary>
        /// Keyed by index name with the default ordinal comparer, so names are case-sensitive, and
        /// a null name throws ArgumentNullException on lookup.
        /// </summary>
        private ConcurrentDictionary<string, Index> indices = new ConcurrentDictionary<string,Index>();
        private string basePath;
        private List<SearchEnginePlugin> plugins = new List<SearchEnginePlugin>(); 
        /// <summary>
        /// Age after which LoadPlugins(false) rebuilds the plugin set even when its thread is still
        /// alive.
        /// </summary>
        private TimeSpan pluginReloadInterval = new TimeSpan(2, 0, 0);
        private DateTime pluginLastReloadStamp;
        /// <summary>
        /// Starts signaled. Reset lets PluginAction keep looping, and Set makes its WaitOne return
        /// true, which ends the loop.
        /// </summary>
        private ManualResetEvent pluginThreadTerminateEvent = new ManualResetEvent(true);
        private Thread pluginThread = null;
        /// <summary>
        /// Milliseconds that PluginAction waits between passes. The constructor always replaces
        /// this value.
        /// </summary>
        private int pluginThreadTimeout = 30000;
        /// <summary>
        /// Held for a whole reload, so the plugin list and thread are swapped by one caller at a
        /// time.
        /// </summary>
        private readonly object pluginReloadLock = new object();
        private DBConfig DBConfiguration;

        static Manager()
        {
            // Runs before the Manager is built, so Lucene's FIPS setting is in place before the
            // constructor opens any index.
            Options.FIPSCompliant = true;
            instance = new Lazy<Manager>(() => new Manager());
        }

        private Manager()
        {
            basePath = ConfigurationManager.AppSettings["indexBasePath"];
            // TryParse writes 0 when the setting is missing or not a number, and the clamp then
            // raises it: an absent setting gives 0 and then 100 ms, while "5000" stays 5000.
            Int32.TryParse(ConfigurationManager.AppSettings["pluginSleepInterval"], out pluginThreadTimeout);
            if (pluginThreadTimeout < 100)
                pluginThreadTimeout = 100;
            // basePath must already be set here. DBConfiguration is assigned before LoadPlugins
            // passes this manager to each plugin's Init.
            ReadConfig();
            DBConfiguration = new DBConfig();
            LoadPlugins(true);
        }

        private string GetConfigFileName()
        {
            return Path.Combine(basePath, "Config.xml");
        }
        
        /// <summary>
        /// Most public methods resolve names through this method, so an unknown name makes them all
        /// fail with the same ArgumentException.
        /// </summary>
        public Index GetIndex(string indexName)
        {
            Index ret;
            if (!indices.TryGetValue(indexName, out ret))
                throw new ArgumentException(String.Format(Strings.cInvalidIndexName, indexName));
            return ret;
        }

        private string GetIndexPath(string indexName)
        {
            return Path.Combine(basePath, indexName);
        }

        private void ReadConfig()
        {
            // Creates the base folder if needed, so SaveConfig later has somewhere to write
            // Config.xml. Index folders are also built from this folder in GetIndexPath.
            Directory.CreateDirectory(basePath);
            lock (syncRoot)
            {
                ReadConfigFile(GetConfigFileName());
            }
        }

        private void PluginAction()
        {
            // The do-while runs one pass as soon as the thread starts. Work is only queued, not
            // awaited, so a slow plugin Action can overlap the next pass.
            do
            {
                foreach (SearchEnginePlugin plugin in plugins)
                    ThreadPool.QueueUserWorkItem(plugin.Action);
            } while (!pluginThreadTerminateEvent.WaitOne(pluginThreadTimeout));
        }

        /// <summary>
        /// Drives the background thread to the wanted state. True starts it and waits until it is
        /// alive; false signals the stop, waits until it exits, then terminates and drops every
        /// plugin. maxTimeout counts 1 ms sleeps, so 3000 means at least about three seconds. With
        /// no thread, stopping counts as done and starting as failed.
        /// </summary>
        private bool WaitForPluginThread(bool GoAlive, int maxTimeout = 3000)
        { 
            if (GoAlive)
                pluginThreadTerminateEvent.Reset();
            else
                pluginThreadTerminateEvent.Set();
            
            if (pluginThread != null)
            {
                int waitTime;
                if (GoAlive)
                    pluginThread.Start();
                try
                {
                    waitTime = maxTimeout;
                    // XOR is true while the current state differs from the wanted one: a start
                    // loops while the thread is not alive, and a stop loops while it still is.
                    while (GoAlive ^ pluginThread.IsAlive)
                    {
                        Thread.Sleep(1);
                        if (waitTime-- < 1)
                        {
                            if (GoAlive) break;
                            // Only a stop that runs out of time aborts the thread. A start that
                            // runs out of time just breaks.
                            pluginThread.Abort();
                            break;
                        }
                    }
                    if (!GoAlive) // потоки завершились, останавливаем плагины
                    {
                        foreach (SearchEnginePlugin plugin in plugins)
                        {
                            plugin.Terminate();
                            LogMessage("Plugin [" + plugin.ToString() + "] was terminated.");
                        }
                        // Clearing here, together with nulling the thread, is what makes a reload
                        // begin from an empty plugin set.
                        plugins.Clear();
                        pluginThread = null;
                    }
                    return waitTime >= 1; // true когда плагин закрылся удачно, false = по таймауту
                }
                catch (Exception e)
                {
                    log.Error(e);
                    return false;
                }
            }
            else
            {
               if (GoAlive) return false;
               return true;
            }
        }

        /// <summary>
        /// Expects &lt;indices&gt;&lt;index Name AppTypes
        /// Log&gt;&lt;schema&gt;&lt;fields&gt;&lt;field .../&gt; elements. If the file is missing,
        /// no index is loaded and no error is raised. An index without Name throws on the Value
        /// read.
        /// </summary>
        private void ReadConfigFile(string configFileName)
        {
            if (!File.Exists(configFileName))
                return;
            using (FileStream fs = new FileStream(configFileName, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                XmlDocument Document = new XmlDocument();
                Document.Load(fs);
                foreach (XmlNode index in Document.SelectNodes("indices/index"))
                {
                    var Name = index.Attributes[ConfigNames.IndexNameAttribute].Value;
                    var AppTypes = "";
                    if (index.Attributes[ConfigNames.IndexAppTypesAttribute] != null)
                        AppTypes = index.Attributes[ConfigNames.IndexAppTypesAttribute].Value;
                    var Log = index.Attributes[ConfigNames.LogEnabledAttribute] != null;
                    // Exact, case-sensitive Equals means only "1" or "true" turn logging on.
                    // "True" or "yes" leave it off.
                    if (Log) Log = index.Attributes[ConfigNames.LogEnabledAttribute].Value.Equals("1") || index.Attributes[ConfigNames.LogEnabledAttribute].Value.Equals("true");
                    var Schema = new Schema();
                    var fields = new List<SchemaField>();
                    foreach (XmlNode field in index.SelectNodes("schema/fields/field"))
                    {
                        var schemaField = ReadField(field);
                        fields.Add(schemaField);
                    }
                    Schema.Fields = fields.ToArray();

                    Index idx = new Index(Name, GetIndexPath(Name), Schema, Log, AppTypes);
                    // On a duplicate Name the first entry wins, and the later one is neither
                    // registered nor initialized. Loaded indexes get Initialize(false), while
                    // AddIndex uses true.
                    if (indices.TryAdd(Name, idx))
                        idx.Initialize(false);
                }
            }
        }

        /// <summary>
        /// name, type, store, index and vector are required. Enum.Parse is case-sensitive and
        /// matches the names SaveConfig writes with ToString. IsKey is optional; bool.Parse accepts
        /// "True" or "false" in any case but throws on values such as "1".
        /// </summary>
        private SchemaField ReadField(XmlNode fieldNode)
        {
            string name = fieldNode.Attributes[ConfigNames.FieldNameAttribute].Value;
            XmlAttribute keyAttr = fieldNode.Attributes[ConfigNames.IsKeyAttribute];
            bool isKey = false;
            if (keyAttr != null)
                isKey = bool.Parse(keyAttr.Value);
            FieldType type = (FieldType)Enum.Parse(typeof(FieldType), fieldNode.Attributes[ConfigNames.FieldTypeAttribute].Value);
            FieldStore store = (FieldStore)Enum.Parse(typeof(FieldStore), fieldNode.Attributes[ConfigNames.FieldStoreAttribute].Value);
            FieldIndex index = (FieldIndex)Enum.Parse(typeof(FieldIndex), fieldNode.Attributes[ConfigNames.FieldIndexAttribute].Value);
            FieldTermVector vector = (FieldTermVector)Enum.Parse(typeof(FieldTermVector), fieldNode.Attributes[ConfigNames.FieldVectorAttribute].Value);

            return new SchemaField(name, isKey, type, store, index, vector);
        }

        /// <summary>
        /// Rewrites the whole file from the current dictionary, so each change to the index set or
        /// a schema must call it to survive a restart.
        /// </summary>
        private void SaveChanges()
        {
            lock (syncRoot)
            {
                SaveConfig(GetConfigFileName());
            }
        }

        private void ValidateIndexName(string indexName)
        {
            if (indexName.IsStringNullOrEmpty())
                throw new InvalidOperationException(String.Format(Strings.cInvalidIndexName, indexName));
        }

        internal static class ConfigNames
        {
            public const string IndicesNode = "indices";
            public const string IndexNode = "index";
            public const string IndexNameAttribute = "Name";
            public const string IndexAppTypesAttribute = "AppTypes";
            public const string LogEnabledAttribute = "Log";
            public const string SchemaNode = "schema";
            public const string FieldsNode = "fields";
            public const string FieldNode = "field";
            public const string FieldNameAttribute = "name";
            public const string IsKeyAttribute = "IsKey";
            public const string FieldTypeAttribute = "type";
            public const string FieldStoreAttribute = "store";
            public const string FieldIndexAttribute = "index";
            public const string FieldVectorAttribute = "vector";
        }


        /// <summary>
        /// Mirrors ReadConfigFile. Optional attributes are written only when set (non-empty
        /// AppTypes joined with commas, Log as "1", IsKey as "True"), so the file reads back to the
        /// same settings. Save replaces the existing file.
        /// </summary>
        private void SaveConfig(string fileName)
        {
            XmlDocument doc = new XmlDocument();
            XmlNode root = doc.AppendChild(doc.CreateElement(ConfigNames.IndicesNode));
            
            foreach (var pair in indices)
            {
                var idxNode = doc.CreateElement(ConfigNames.IndexNode);
                var attr = doc.CreateAttribute(ConfigNames.IndexNameAttribute);
                attr.Value = pair.Key;
                idxNode.Attributes.Append(attr);
                if (pair.Value.AppTypes != null && pair.Value.AppTypes.Length > 0)
                {
                    attr = doc.CreateAttribute(ConfigNames.IndexAppTypesAttribute);
                    attr.Value = String.Join(",", pair.Value.AppTypes);
                    idxNode.Attributes.Append(attr);
                }
                if (pair.Value.LogEnabled)
                {
                    attr = doc.CreateAttribute(ConfigNames.LogEnabledAttribute);
                    attr.Value = "1";
                    idxNode.Attributes.Append(attr);
                }

                var schemaNode = doc.CreateElement(ConfigNames.SchemaNode);
                idxNode.AppendChild(schemaNode);

                var fieldsNode = doc.CreateElement(ConfigNames.FieldsNode);
                schemaNode.AppendChild(fieldsNode);

                foreach (SchemaField field in pair.Value.Schema.Fields)
                {
                    var fieldNode = doc.CreateElement(ConfigNames.FieldNode);
                    attr = doc.CreateAttribute(ConfigNames.FieldNameAttribute);
                    attr.Value = field.Name;
                    fieldNode.Attributes.Append(attr);
                    if (field.IsKey)
                    {
                        attr = doc.CreateAttribute(ConfigNames.IsKeyAttribute);
                        attr.Value = field.IsKey.ToString();
                        fieldNode.Attributes.Append(attr);
                    }
                    attr = doc.CreateAttribute(ConfigNames.FieldTypeAttribute);
                    attr.Value = field.FieldType.ToString();
                    fieldNode.Attributes.Append(attr);
                    attr = doc.CreateAttribute(ConfigNames.FieldStoreAttribute);
                    attr.Value = field.Store.ToString();
                    fieldNode.Attributes.Append(attr);
                    attr = doc.CreateAttribute(ConfigNames.FieldIndexAttribute);
                    attr.Value = field.Index.ToString();
                    fieldNode.Attributes.Append(attr);
                    attr = doc.CreateAttribute(ConfigNames.FieldVectorAttribute);
                    attr.Value = field.Vector.ToString();
                    fieldNode.Attributes.Append(attr);

                    fieldsNode.AppendChild(fieldNode);
                }

                root.AppendChild(idxNode);
            }

            doc.Save(fileName);
        }

        /// <summary>
        /// Adds one row per index name and saves them all with one SaveChanges. A null or empty
        /// list writes nothing. Every exception is caught and logged, so a failed record never
        /// reaches the caller of the query.
        /// </summary>
        private void LogQueryToDB(string query, string[] indexNames, string AppName, string UserGUID)
        {
            try
            {
                    if ((indexNames == null) || (indexNames.Length == 0)) return;
                    using (Entities context = DBConfiguration.CreateNewEntities())
                    {
                        foreach (String indexName in indexNames)
                        {
                            SearchEngine.Models.SearchRequest e = new SearchEngine.Models.SearchRequest();
                            // Stored in UTC, unlike the local clock used for plugin reload stamps.
                            e.CreatedAt = DateTime.UtcNow;
                            e.IndexName = indexName;
                            e.Query = query;
                            e.AppName = AppName;
                            e.UserGUID = UserGUID;
                            context.Requests.Add(e);
                        }
                        context.SaveChanges();
                    }
            }
            catch (Exception e)
            {
                LogMessage("Can't log request to the database: " + e.ToString());
            }
        }

        public void LogMessage(string msg)
        {
            log.Info(msg);
        }

        public void LogMessage(Exception e)
        {
            // Lucene ParseException is skipped, so only other errors reach the log.
            if (!(e is ParseException))
                log.Info(e.ToString());
        }

        /// <summary>
        /// Returns a summary such as &lt;plugins count="2"/&gt; followed by one &lt;plugin&gt;
        /// element per plugin created. When no reload happens, only the count element is returned.
        /// </summary>
        public string LoadPlugins(bool force = true)
        {
            string ret = "";
            bool forceNow = force;
            if (!force)
            {
                // Uses the local clock: with the last reload at 10:00 and a call at 12:01, the age
                // exceeds two hours and a reload runs.
                forceNow = (DateTime.Now - pluginLastReloadStamp) > pluginReloadInterval;
                if (!forceNow)
                    forceNow = (pluginThread == null) || (!pluginThread.IsAlive);
            }
            if (forceNow)
            {
                lock (pluginReloadLock)
                {
                    // Stops the thread and empties the list before rebuilding, so the background
                    // loop never enumerates plugins while the list changes. If the stop times out,
                    // the thread is aborted. The result is ignored.
                    WaitForPluginThread(false, 3000);

                    var pluginsStr = ConfigurationManager.AppSettings["plugins"];
                    if (pluginsStr != null && pluginsStr.Length > 0)
                    {
                        string[] pluginNames = pluginsStr.Split(',');
                        foreach (var pluginName in pluginNames)
                        {
                            try
                            {
                                // Each trimmed name refers to a config section read as a Hashtable
                                // with "type" and "Active" keys. Active must parse as true; a
                                // missing or unparsable value leaves the plugin off.
                                var pluginSettings = ConfigurationManager.GetSection(pluginName.Trim()) as Hashtable;
                                if (pluginSettings != null)
                                {
                                    var pluginTypeName = pluginSettings["type"] as string;
                                    bool pluginActive;
                                    Boolean.TryParse(pluginSettings["Active"] as string, out pluginActive);
                                    if (pluginActive)
                                    {
                                        SearchEnginePlugin plugin = null;
                                        // Only "searchindexqueue", in any case, creates a plugin.
                                        // Other types are skipped silently, and a missing type
                                        // throws on ToLower, which the catch below logs.
                                        switch (pluginTypeName.ToLower())
                                        {
                                            case "searchindexqueue":
                                                plugin = new SearchIndexQueue.Queue();
                                                break;
                                        }

                                        if (plugin != null)
                                        {
                                            plugin.Init(pluginSettings, this);
                                            plugins.Add(plugin);
                                            ret = ret + "<plugin>" + plugin.InfoString() + "</plugin>";
                                            LogMessage("Plugin [" + plugin.ToString() + "] was created and added to pool.");
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                // A failing plugin is logged and skipped, and the remaining names
                                // still load.
                                log.Error(e);
                            }
                        }
                    }
                    if (plugins.Count > 0)
                    {
                        pluginThreadTerminateEvent.Reset();
                        // A new Thread is created on every reload because a finished .NET thread
                        // cannot be started again.
                        pluginThread = new Thread(PluginAction);
                        WaitForPluginThread(true, 3000);
                    }
                    // With no active plugins, pluginThread stays null, so every LoadPlugins(false)
                    // reloads regardless of this stamp.
                    pluginLastReloadStamp = DateTime.Now;
                }
            }
            return "<plugins count=\"" + plugins.Count.ToString() + "\"/>" + ret;
        }

        /// <summary>
        /// A name that already exists returns false, and the new Index is discarded without
        /// touching the config. The config is saved before Initialize(true) runs.
        /// </summary>
        public bool AddIndex(string indexName, Schema schema, bool LogEnabled, string appTypes = "")
        {
            ValidateIndexName(indexName);
            var idx = new Index(indexName, GetIndexPath(indexName), schema, LogEnabled, appTypes);
            bool ret = indices.TryAdd(indexName, idx);
            if (ret)
            {
                SaveChanges();
                idx.Initialize(true);
            }
            return ret;
        }

        public void AddDocument(string indexName, Document document)
        {
            var idx = GetIndex(indexName);

            // Index.AddDocument can extend the schema. For example, 5 fields before and 6 after a
            // document with a new field triggers a save, while an unchanged count does not.
            var prevFieldCount = idx.Schema.Fields.Length;

            idx.AddDocument(document);
            if (idx.Schema.Fields.Length > prevFieldCount)
                SaveChanges();
        }

        public void AddDocuments(string indexName, Document[] documents)
        {
            var idx = GetIndex(indexName);
            
            var prevFieldCount = idx.Schema.Fields.Length;

            idx.AddDocuments(documents); 
            if (idx.Schema.Fields.Length > prevFieldCount)
                SaveChanges();
        }

        public bool CheckFieldValueExists(string indexName, DocumentField filter)
        {
            var idx = GetIndex(indexName);
            return idx.CheckFieldValueExists(filter);
        }

        public void CloseIndex(string indexName)
        {
            // Close leaves the index registered, so GetIndex and IndexExists still find it
            // afterwards.
            ValidateIndexName(indexName);
            var idx = GetIndex(indexName);
            idx.Close();
        }

        public bool DeleteIndex(string indexName)
        {
            Index idx;
            // The index is removed from the dictionary first, so lookups stop finding it before
            // its DeleteIndex runs and the config is rewritten.
            if (indices.TryRemove(indexName, out idx))
            {
                idx.DeleteIndex();
                SaveChanges();
                return true;
            }
            return false;
        }

        public int DocumentCount(string indexName)
        {
            var idx = GetIndex(indexName);
            return idx.DocumentCount();
        }

        public bool IndexExists(string indexName)
        {
            return indices.ContainsKey(indexName);
        }

        public void Query(string indexName, QueryRequestClass request, out QueryResponseClass response)
        {

            // Any query can first trigger a plugin reload, which blocks on pluginReloadLock.
            LoadPlugins(false);
            var idx = GetIndex(indexName);
            idx.Query(request, out response);
            // The request is recorded only after the query returns, so a query that throws is
            // never logged.
            LogQueryToDB(request.Query, new[] {indexName}, request.AppName, request.UserGUID);
        }

        public void QueryRaw(string indexName, SearchCondition rawQuery, SortSearchField[] sortFields, int offset, int pageSize, out QueryResponseClass response)
        {
            LoadPlugins(false);
            var idx = GetIndex(indexName);
            // ToQuery may return null for an empty condition. Raw queries are not recorded to the
            // database.
            idx.RawQuery(rawQuery.ToQuery(), sortFields, offset, pageSize, out response);
        }

        public void MultiQuery(string[] indexNames, QueryRequestClass request, out QueryResponseClass response)
        {
            LoadPlugins(false);
            // This local array hides the indices field inside the method. Every name is resolved
            // before any search runs, so one unknown name throws ArgumentException first.
            var indices = new Index[indexNames.Length];
            for (int i = 0; i < indexNames.Length; i++)
                indices[i] = GetIndex(indexNames[i]);

            // The first index runs the combined query over all of them, so the array needs at
            // least one name.
            indices[0].MultiQuery(indices, request, out response);
            LogQueryToDB(request.Query, indexNames, request.AppName, request.UserGUID);
        }

        public void QueryEx(string indexName, QueryRequestClass request, out QueryResponseClass response)
        {

            LoadPlugins(false);
            var idx = GetIndex(indexName);
            idx.QueryEx(request, out response);
            LogQueryToDB(request.Query, new[] { indexName }, request.AppName, request.UserGUID);
        }

        public void RemoveDocument(string indexName, string keyFieldValue)
        {
            var idx = GetIndex(indexName);
            idx.RemoveDocument(keyFieldValue);
        }

        /// <summary>
        /// Neither this method nor RemoveDocument or FlushCache reloads plugins or records to the
        /// database.
        /// </summary>
        public void FetchAllParameters(string indexName, QueryRequestClass request, out QueryResponseClass response)
        {
            var idx = GetIndex(indexName);
            idx.FetchAllParameters(request, out response);
        }

        public string FlushCache(string indexName)
        {
            var idx = GetIndex(indexName);
            return idx.FlushCache();
        }
    }
}
