/*
 * Exposes a search engine as an ASMX SOAP service, where every web method forwards to the shared
 * SearchEngine.Manager.Instance, so all callers work on one manager's indexes. A typical flow
 * creates an index, adds or removes documents, queries it, then flushes, closes or deletes it.
 * Several query methods unwrap the manager's QueryResponseClass into separate documents and total
 * out parameters. CloseIndex and DeleteIndex log the caller's address and host first. QueryDBG
 * builds a request from plain arguments, and GetParametersByRawQuery collects distinct field-name
 * prefixes from raw query results.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using SearchEngine;
using System.Collections.Generic;


namespace Melnotro.DxpAppServer.Search
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Web.Services;
  
    [WebService(Namespace="http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [ToolboxItem(false)]
    public class SoapService : System.Web.Services.WebService
    {
        /// <summary>
        /// Reads HttpContext.Current, so it only gives a result while a request is being served,
        /// which is the case inside these web methods.
        /// </summary>
        private string GetRequestDetails()
        {
            HttpContext context = HttpContext.Current;
            HttpRequest request = context.Request;
            return(string.Format("User ip address {0}, user host {1}", request.UserHostAddress, request.UserHostName));
        }

        #region Web methods
        /// <summary>
        /// The third argument to Manager.AddIndex is always false here; the result comes back as
        /// the manager returns it.
        /// </summary>
        [WebMethod]
        public bool AddIndex(string indexName, Schema schema, string appTypes = "")
        {
            return SearchEngine.Manager.Instance.AddIndex(indexName, schema, false, appTypes);
        }

        [WebMethod]
        public void AddDocument(string indexName, [XmlElement]Document document)
        {
            SearchEngine.Manager.Instance.AddDocument(indexName, document);
        }

        /// <summary>
        /// Sends the whole array to the manager in one call rather than looping over AddDocument.
        /// </summary>
        [WebMethod]
        public void AddDocuments(string indexName, [XmlElement]Document[] documents)
        {
            SearchEngine.Manager.Instance.AddDocuments(indexName, documents);
        }

        /// <summary>
        /// The log line is written before closing, so the request is recorded even if closing
        /// throws.
        /// </summary>
        [WebMethod]
        public void CloseIndex(string indexName)
        {
            SearchEngine.Manager.Instance.LogMessage(string.Format("CloseIndex: {0}, {1}", indexName, GetRequestDetails()));
            SearchEngine.Manager.Instance.CloseIndex(indexName);
        }

        /// <summary>
        /// Logged before deletion for the same reason; the boolean comes straight from the manager.
        /// </summary>
        [WebMethod]
        public bool DeleteIndex(string indexName)
        {
            SearchEngine.Manager.Instance.LogMessage(string.Format("DeleteIndex: {0}, {1}", indexName, GetRequestDetails()));
            return SearchEngine.Manager.Instance.DeleteIndex(indexName);
        }

        /// <summary>
        /// The manager fills the response through the out parameter, which is passed straight
        /// through to the SOAP caller.
        /// </summary>
        [WebMethod]
        public void FetchAllParameters(string indexName, QueryRequestClass request, out QueryResponseClass response)
        {
             SearchEngine.Manager.Instance.FetchAllParameters(indexName, request, out response);
        }

        [WebMethod]
        public bool IndexExists(string indexName)
        {
            return SearchEngine.Manager.Instance.IndexExists(indexName);
        }

        /// <summary>
        /// The exception is logged and rethrown with a bare throw, which keeps its original stack
        /// trace; the caller still receives it as a SOAP fault.
        /// </summary>
        [WebMethod]
        public void Query(string indexName, QueryRequestClass request, out ScoredDocument[] documents, out int total)
        {
            try
            {
                QueryResponseClass response = null;
                SearchEngine.Manager.Instance.Query(indexName, request, out response);
                documents = response.Documents;
                total = response.Total;
            }
            catch(Exception e)
            {
                SearchEngine.Manager.Instance.LogMessage(e);
                throw;
            }
        }

        /// <summary>
        /// Same flattening as Query but across several indexes, and with no logging wrapper, so
        /// exceptions reach the caller unlogged.
        /// </summary>
        [WebMethod]
        public void MultiQuery(string[] indexNames, QueryRequestClass request, out ScoredDocument[] documents, out int total)
        {
            QueryResponseClass response = null;
            SearchEngine.Manager.Instance.MultiQuery(indexNames, request, out response);
            documents = response.Documents;
            total = response.Total;
        }

        /// <summary>
        /// Unlike Query, this returns the whole response object rather than only documents and
        /// total.
        /// </summary>
        [WebMethod]
        public void QueryEx(string indexName, QueryRequestClass request, out QueryResponseClass response)
        {
            SearchEngine.Manager.Instance.QueryEx(indexName, request, out response);
        }        

        [WebMethod]
        public string ReloadPlugins()
        {
            // Passes true to LoadPlugins and returns the manager's text result unchanged.
            return(SearchEngine.Manager.Instance.LoadPlugins(true));
        }

        /// <summary>
        /// Builds a grouped request with MaxCount 0 and caller-supplied offset and page size.
        /// </summary>
        [WebMethod]
        public QueryResponseClass QueryDBG(string query, string indexName, int offset, int pageSize, string queryfilter, bool catOnly, bool noFacetRecalc)
        {
            QueryResponseClass response = null;

            QueryRequestClass request = new QueryRequestClass();
            request.GroupAware = true;
            request.Query = query;
            request.Offset = offset;
            request.MaxCount = 0;
            request.PageSize = pageSize;
            request.CatOnly = catOnly;
            request.NoFacetRecalc = noFacetRecalc;

            // Only the exact value "*" adds the four fixed filters, three of which share one field
            // name with different values; any other value leaves Filters unset.
            if (queryfilter == "*")
            {
                request.Filters = new DocumentField[4];

                request.Filters[0] = new DocumentField("DielectricDD420E8DDD8B445E911A0601BB2B6D53", "C0G");
                request.Filters[1] = new DocumentField("CatDD420E8DDD8B445E911A0601BB2B6D53", "CAPC1608 (0603)");
                request.Filters[2] = new DocumentField("DielectricDD420E8DDD8B445E911A0601BB2B6D53", "X7R");
                request.Filters[3] = new DocumentField("DielectricDD420E8DDD8B445E911A0601BB2B6D53", "X5R");
            }

            // An empty index name falls back to a fixed index name.
            if (indexName.Length < 1)
            {
                indexName = "VaultV1Ex2_2";
            }

            // Contains is case-sensitive, so a name with "Forum" goes through Query searching only
            // the "Text" field, while all others go through QueryEx over a single fixed field.
            if (indexName.Contains("Forum"))
            {
                request.FieldsToSearchIn = new string[] { "Text" };
                SearchEngine.Manager.Instance.Query(indexName, request, out response);
            }
            else
            {
                request.FieldsToSearchIn = new string[] { "HRIDC623975962814A5FAAD7FA1CD85DA0DB" };
                SearchEngine.Manager.Instance.QueryEx(indexName, request, out response);
            }

            return (response);
        }

        [WebMethod]
        public void RemoveDocument(string indexName, string keyFieldValue)
        {
            // The document to remove is identified by the value of its key field, not by position.
            SearchEngine.Manager.Instance.RemoveDocument(indexName, keyFieldValue);
        }

        [WebMethod]
        public string FlushCache(string indexName)
        {
            return SearchEngine.Manager.Instance.FlushCache(indexName);
        }


        /// <summary>
        /// XmlInclude lets the serializer accept the three listed SearchCondition subtypes where
        /// the base type is declared; sort fields and paging go to the manager unchanged.
        /// </summary>
        [WebMethod]
        [XmlInclude(typeof(SearchConditionBooleanQuery))]
        [XmlInclude(typeof(SearchConditionStrictQuery))]
        [XmlInclude(typeof(SearchConditionWildcardQuery))]
        public void QueryRaw(string indexName, SearchCondition condition, SortSearchField[] sortFields, int offset, int pageSize, out ScoredDocument[] documents, out int total)
        {
            QueryResponseClass response = null;
            SearchEngine.Manager.Instance.QueryRaw(indexName, condition, sortFields, offset, pageSize, out response);

            documents = response.Documents;
            total = response.Total;
        }

        [WebMethod]
        [XmlInclude(typeof(SearchConditionBooleanQuery))]
        [XmlInclude(typeof(SearchConditionStrictQuery))]
        [XmlInclude(typeof(SearchConditionWildcardQuery))]
        public string[] GetParametersByRawQuery(string indexName, SearchCondition condition)
        {
            QueryResponseClass response = null;
            // Offset 0 with page size int.MaxValue asks for every match, and a null sort leaves
            // ordering to the manager.
            SearchEngine.Manager.Instance.QueryRaw(indexName, condition, null, 0, int.MaxValue, out response);
            var parameters = new List<string>();
            foreach (var doc in response.Documents)
            {
                var fields = doc.Fields;
                // For each document, fields that are non-null, have a non-empty value and contain
                // the suffix add their name with every occurrence of the suffix removed. For
                // example, "Dielectric" followed by the suffix with value "X7R" adds "Dielectric"
                // once. ToList gathers a document's matches before any are added, so the duplicate
                // check sees only names from earlier documents.
                fields.Where(f => f != null &&
                                  f.Name.Contains("DD420E8DDD8B445E911A0601BB2B6D53") &&
                                  !parameters.Contains(f.Name.Replace("DD420E8DDD8B445E911A0601BB2B6D53", "")) &&
                                  !string.IsNullOrEmpty(f.Value)
                           )
                      .ToList().ForEach(f => parameters.Add(f.Name.Replace("DD420E8DDD8B445E911A0601BB2B6D53", "")));

            }
            // Names come back in the order they were first met across the result documents.
            return (parameters.ToArray());
        }
        #endregion
    }
}
