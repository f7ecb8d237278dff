/*
 * Field list of one index. Manager persists it when Fields.Length grows.
 */
using System.Xml.Serialization;

namespace SearchEngine
{
    public class Schema
    {
        [XmlElement]
        public SchemaField[] Fields;
    }
}
