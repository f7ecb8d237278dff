/*
 * Exposes Lucene.Net's FIPS compliance switch, which Manager's static constructor turns on.
 */
namespace SearchEngine
{
  using Lucene.Net.Support;

  public static class Options
  {
    public static bool FIPSCompliant
    {
      get
      {
        return Cryptography.FIPSCompliant;
      }
      set
      {
        Cryptography.FIPSCompliant = value;
      }
    }
  }
}
