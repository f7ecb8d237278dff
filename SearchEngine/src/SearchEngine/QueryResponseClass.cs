/*
 * Result of a query as filled in by Index: scored documents, total hit count, facet counters and
 * two flags. Public fields are XML-serialized alongside the properties.
 */
using System.Xml.Serialization;
using System.Xml;
using System;
using Lucene.Net.Documents;

namespace SearchEngine
{
    public class QueryResponseClass
    {
        [XmlElement]
        public ScoredDocument[] Documents { get; set; }

        public Int32 Total;

        [XmlElement]
        public Facet[] FacetedCounters { get; set; }

        public Boolean CatOnly;
        public Boolean NoFacetRecalc;
    }
}
