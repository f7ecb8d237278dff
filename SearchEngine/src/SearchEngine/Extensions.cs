using System;

namespace SearchEngine
{
    public static class Extensions
    {
        public static bool IsStringNullOrEmpty(this string value)
        {
            return String.IsNullOrEmpty(value);
        }

        /// <summary>
        /// Returns the schema field of that name, or null. With add true a missing name is appended
        /// as a stored text field indexed without analysis, which is how documents bring new fields.
        /// </summary>
        public static SchemaField GetSchemaFieldByName(ref SchemaField[] fields, string name, bool add)
        {
            SchemaField field = Array.Find(fields, f => f.Name == name);
            if (field == null && add)
            {
                field = new SchemaField(name, FieldType.TextType, FieldStore.Store, FieldIndex.IndexNoAnalyze);
                Array.Resize(ref fields, fields.Length + 1);
                fields[fields.Length - 1] = field;
            }
            return field;
        }

        public static ReturnField FindReturnField(this ReturnField[] fields, string name)
        {
            return Array.Find(fields, f => f.Name == name);
        }
    }
}
