/*
 * Definition used by Pattern.Eval, which substitutes text for a defined identifier; the
 * constructor starts args and defaultAttributes empty.
 */
using System.Collections.Generic;

namespace Caltafen
{
  class sentence_def
  {
    public string id { get; set; }
    public HashSet<string> args { get; set; }

    public string text { get; set; }
    //para unificar formato
    public bool onlyElementName { get; set; }
    public Dictionary<string, string> defaultAttributes { get; set; }
    public sentence_def()
    {
      this.args = new HashSet<string>();
      this.defaultAttributes = new Dictionary<string, string>();
    }
  }
}
