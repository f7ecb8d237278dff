/*
 * Request types filled in by callers and usable with XML serialization. QueryRequestClass carries
 * the query text, fields to search and return, filters, sorting, facets to skip, paging numbers
 * and flags; ReturnField names one field and the part of it to return. Manager hands the request
 * to Index and copies Query, AppName and UserGUID into the database log.
 */
using System.Xml.Serialization;

namespace SearchEngine
{
    public class ReturnField
    {
        private string name;
        public string Name {
            get { return name; }
            set { name = value;}
        }

        private ReturnFieldPart returnType;

        public ReturnFieldPart ReturnPart
        {
            get { return returnType; }
            set { returnType = value; }
        }
    }

    public class QueryRequestClass
    {
        private string query;
        public string Query
        {
            get { return query; }
            set { query = value; }
        }

        private string[] fieldsToSearchIn;
        /// <summary>
        /// [XmlElement] on an array writes each item as a repeated element directly under the
        /// request, with no wrapping element.
        /// </summary>
        [XmlElement]
        public string[] FieldsToSearchIn
        {
            get { return fieldsToSearchIn; }
            set { fieldsToSearchIn = value; }
        }

        private ReturnField[] fieldsToReturn;
        [XmlElement]
        public ReturnField[] FieldsToReturn
        {
            get { return fieldsToReturn; }
            set { fieldsToReturn = value; }
        }

        private DocumentField[] filters;
        [XmlElement]
        public DocumentField[] Filters
        {
            get { return filters; }
            set { filters = value; }
        }

        private SortSearchField[] sortFields;
        [XmlElement]
        public SortSearchField[] SortFields
        {
            get { return sortFields; }
            set { sortFields = value; }
        }

        private Facet[] ignoreFacets;
        [XmlElement]
        public Facet[] IgnoreFacets
        {
            get { return ignoreFacets; }
            set { ignoreFacets = value; }
        }

        /// <summary>
        /// Linear, case-sensitive scan of the facets to skip. A null list means nothing is ignored,
        /// so the method returns false.
        /// </summary>
        public bool IgnoredFacet(string FacetName)
        {
            if (ignoreFacets != null)
                foreach (var facet in ignoreFacets)
                    if (facet.FacetName.Equals(FacetName)) return true;
            return false;
        }

        private int offset;
        public int Offset
        {
            get { return offset; }
            set { offset = value; }
        }

        private int pageSize;
        public int PageSize
        {
            get { return pageSize; }
            set { pageSize = value; }
        }

        private int maxCount;
        public int MaxCount
        {
            get { return maxCount; }
            set { maxCount = value; }
        }

        public bool GroupAware { get; set; }
        public bool CatOnly { get; set; }
        public bool NoFacetRecalc { get; set; }
        /// <summary>
        /// AppName and UserGUID are copied into every SearchRequest row Manager writes for this
        /// query, with null stored as is.
        /// </summary>
        public string AppName { get; set; }
        public string UserGUID { get; set; }
    }
}
