/*
 * A small tree of search conditions that ToQuery turns into a Lucene Query. Leaf conditions hold
 * one field and value term and build a wildcard or an exact term query, while a boolean condition
 * combines child queries with an occurrence flag. A leaf with an empty field or value returns
 * null, and the boolean node drops such children instead of failing. Manager.QueryRaw passes the
 * result on to the index.
 */
using System;
using Lucene.Net.Analysis;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.QueryParsers;
using Lucene.Net.Search;
using System.Collections.Generic;

namespace SearchEngine
{
  public class SearchConditionTerm
  {
    public String Field { get; set; }
    public String Value { get; set; }
  }

  public class SearchCondition
  {
    /// <summary>
    /// The base returns null, so only subclasses produce real queries.
    /// </summary>
    public virtual Query ToQuery()
    {
      return null;
    }
  }

  public class SearchConditionWildcardQuery : SearchCondition
  {
    public SearchConditionWildcardQuery()
    {
    }

    /// <summary>
    /// The Term field initializer runs before this body, so Term already exists when it is written
    /// to.
    /// </summary>
    public SearchConditionWildcardQuery(String Field, String Value)
    {
      this.Term.Field = Field;
      this.Term.Value = Value;
    }
    
    public SearchConditionTerm Term = new SearchConditionTerm();

    public override Query ToQuery()
    {
      if (string.IsNullOrEmpty(this.Term.Value) || string.IsNullOrEmpty(this.Term.Field)) return null;

      // Adds a trailing star unless one is present: "abc" becomes "abc*", while "ab*" stays as it
      // is. The value is not analyzed, so it must match the indexed terms' form.
      return new WildcardQuery(new Term(this.Term.Field, this.Term.Value.EndsWith("*") ? this.Term.Value : this.Term.Value + "*"));
    }
  }

  public class SearchConditionStrictQuery : SearchCondition
  {
    public SearchConditionStrictQuery()
    {
    }

    public SearchConditionStrictQuery(String Field, String Value)
    {
      this.Term.Field = Field;
      this.Term.Value = Value;
    }

    public SearchConditionTerm Term = new SearchConditionTerm();

    public override Query ToQuery()
    {
        if (string.IsNullOrEmpty(this.Term.Value) || string.IsNullOrEmpty(this.Term.Field)) return null;
        
        // Builds an exact term match with no analyzer, so the value must equal the indexed term
        // character for character.
        return new TermQuery(new Term(this.Term.Field, this.Term.Value));
    }
  }

  public class SearchConditionBooleanQueryItem
  {
    public SearchCondition Item { get; set; }
    public SearchConditionOccur Occur { get; set; }
  }

  public class SearchConditionBooleanQuery : SearchCondition
  {
    public List<SearchConditionBooleanQueryItem> Items = new List<SearchConditionBooleanQueryItem>();

    public override Query ToQuery()
    {
      var ret = new BooleanQuery();

      Query q;
      foreach (var item in Items)
      {
        q = item.Item.ToQuery();
        if (q != null)
          ret.Add(q, (Occur)item.Occur);
      }

      // With no items, or only null children, the result is an empty BooleanQuery rather than
      // null.
      return ret;
    }
  }
}
