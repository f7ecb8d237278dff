using System.Xml.Serialization;

namespace SearchEngine
{
    /// <summary>
    /// Start and length of one match inside a field value, taken from the field's term vector.
    /// </summary>
    public class DocumentFieldOffset
    {
        public int Offset { get; set; }
        public int Length { get; set; }
    }

    public class DocumentField
    {
        public DocumentField()
        {
        }

        public DocumentField(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; set; }
        public string Value { get; set; }

        [XmlElement]
        public DocumentFieldOffset[] Offsets { get; set; }
    }

    /// <summary>
    /// A document as added to an index: its fields by name; the schema says how each is indexed.
    /// </summary>
    public class Document
    {
        [XmlElement]
        public DocumentField[] Fields { get; set; }
    }

    /// <summary>
    /// A hit: the fields that may be returned, and the hit's relevance.
    /// </summary>
    public class ScoredDocument : Document
    {
        public float Score { get; set; }
    }

    public class FacetCounter
    {
        public string Value { get; set; }
        public int Count { get; set; }
    }

    /// <summary>
    /// How often each value of one facet field occurs among the hits.
    /// </summary>
    public class Facet
    {
        public string FacetName { get; set; }
        public int TotalHitCount { get; set; }

        [XmlElement]
        public FacetCounter[] Counters { get; set; }
    }
}
