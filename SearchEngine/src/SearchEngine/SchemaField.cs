/*
 * Describes one index field: its name, whether it is the key, and its type, storage, indexing and
 * term vector settings. Each shorter constructor chains to the six-argument one, defaulting isKey
 * to false and vector to FieldTermVector.NoVector. The empty constructor and setters let
 * XmlSerializer build instances. Manager builds them from Config.xml attributes and writes every
 * property back with ToString.
 */
using System.Xml.Serialization;

namespace SearchEngine
{
    public class SchemaField
    {
        private string name;
        private bool isKey;
        private FieldType fieldType;
        private FieldStore store;
        private FieldIndex index;
        private FieldTermVector vector;

        /// <summary>
        /// Required by XmlSerializer. Fields keep their defaults until set: no name, isKey false,
        /// and each enum at its zero value.
        /// </summary>
        public SchemaField()
        {
        }

        public SchemaField(string name, FieldType type, FieldStore store, FieldIndex index)
            : this(name, type, store, index, FieldTermVector.NoVector)
        {
        }

        public SchemaField(string name, bool isKey, FieldType type, FieldStore store, FieldIndex index)
            : this(name, isKey, type, store, index, FieldTermVector.NoVector)
        {
        }

        public SchemaField(string name, FieldType type, FieldStore store, FieldIndex index, FieldTermVector vector)
            : this(name, false, type, store, index, vector)
        {
        }

        /// <summary>
        /// Every other constructor ends here, so any check added in this body covers them all.
        /// </summary>
        public SchemaField(string name, bool isKey, FieldType type, FieldStore store, FieldIndex index, FieldTermVector vector)
        {
            this.name = name;
            this.isKey = isKey;
            this.fieldType = type;
            this.store = store;
            this.index = index;
            this.vector = vector;
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public bool IsKey
        {
            get { return isKey; }
            set { isKey = value; }
        }

        public FieldType FieldType
        {
            get { return fieldType; }
            set { fieldType = value; }
        }

        public FieldStore Store
        {
            get { return store; }
            set { store = value; }
        }

        public FieldIndex Index
        {
            get { return index; }
            set { index = value; }
        }

        public FieldTermVector Vector
        {
            get { return vector; }
            set { vector = value; }
        }
    }
}
