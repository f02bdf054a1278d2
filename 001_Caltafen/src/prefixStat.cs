/*
 * Counts elements and attributes for a prefix; Total adds both.
 */
namespace Caltafen
{
  class prefixStat
  {
    public string prefix { get; set; }
    public int elements { get; set; }
    public int attributes { get; set; }

    public int Total { get { return this.elements + this.attributes; } }
  }
}
