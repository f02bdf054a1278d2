/*
 * Pairs a file with a template; both start null.
 */
namespace Caltafen
{
  class sentence_include
  {
    public string file { get; set; }
    public string template { get; set; }
  }
}
