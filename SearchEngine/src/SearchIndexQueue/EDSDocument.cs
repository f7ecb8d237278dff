/*
 * String dictionary describing one queued document, with accessors for keys such as ObjectType,
 * SearchIndexName, MethodName and KeyField. SearchFields builds once, on first read, a second
 * dictionary holding the keys listed in the comma-separated SearchFields entry, and HTML-decodes
 * the one named Text.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Web;

namespace SearchIndexQueue
{
    public class EDSDocument : Dictionary<String, String>
    {
        private Dictionary<String, string> FSearchFields;
        /// <summary>
        /// Names are not trimmed: "Title,Text" copies Title and a decoded Text, but "Title, Text"
        /// looks up " Text", which is absent, so it is copied as null and not decoded.
        /// </summary>
        private void BuildSearchFields()
        {
            var searchFields = new Dictionary<string, string>();
            var fields = this.getField("SearchFields");
            // SearchFields names the keys to copy, separated by commas. A missing SearchFields
            // throws here, and a name listed twice throws on Add; either leaves the cache unset.
            foreach (String s in fields.Split(','))
                if (s.Equals("Text"))
                    searchFields.Add(s, HttpUtility.HtmlDecode(this.getField(s)));
                else
                    searchFields.Add(s, this.getField(s));
            FSearchFields = searchFields;
        }

        /// <summary>
        /// Returns null for a missing key instead of throwing KeyNotFoundException, which is why
        /// the accessors above return null for absent entries.
        /// </summary>
        private String getField(String key)
        {
            String result;
            TryGetValue(key, out result);
            return result;
        }

        public String ObjectType
        {
            get { return this.getField("ObjectType"); }
        }

        public String SearchIndexName
        {
            get { return this.getField("SearchIndexName"); }
        }

        public String MethodName
        {
            get { return this.getField("MethodName"); }
        }

        public String KeyField
        {
            get { return this.getField("KeyField"); }
        }

        public Dictionary<String, string> SearchFields
        {
            get
            {
                // After the first successful build the result is cached, so later edits to this
                // dictionary do not change it. A failed build leaves the cache null, and the next
                // read tries again.
                if (FSearchFields == null)
                    BuildSearchFields();
                return FSearchFields;
            }
        }

    }
}
