/*
 * Filters that pass a document when a field's field-cache value equals any of the given values:
 * strings go straight to FieldCacheTermsFilter, while ints and doubles become a BooleanFilter
 * holding one single-value range per value, joined with SHOULD so that any one match is enough.
 */
using Lucene.Net.Search;

namespace Lucene.Melnotro
{
    /// <summary>
    /// A document passes when its field's value, read through the field cache, equals one of the
    /// values.
    /// </summary>
    public class StringFieldCacheTermsFilter : FieldCacheTermsFilter
    {
        public StringFieldCacheTermsFilter(string field, string[] values)
            : base(field, values)
        {
        }
    }

    public class IntFieldCacheTermsFilter : BooleanFilter
    {
        public IntFieldCacheTermsFilter(string field, int[] values)
        {
            // Each value becomes an inclusive range from the value to itself, so for value 7 only
            // documents whose cached value is exactly 7 pass that clause.
            foreach (int value in values)
                Add(new FilterClause(FieldCacheRangeFilter.NewIntRange(field, value, value, true, true), Occur.SHOULD));
        }
    }

    public class DoubleFieldCacheTermsFilter : BooleanFilter
    {
        public DoubleFieldCacheTermsFilter(string field, double[] values)
        {
            foreach (double value in values)
                Add(new FilterClause(FieldCacheRangeFilter.NewDoubleRange(field, value, value, true, true), Occur.SHOULD));
        }
    }
}
