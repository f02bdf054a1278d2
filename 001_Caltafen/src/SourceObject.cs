using System.Collections.Generic;

namespace Caltafen
{
  /// <summary>
  /// Clase <c>SourceObject</c>
  /// </summary>
  public class SourceObject
  {
    /// <summary>
    /// Padre de este objeto fuente
    /// </summary>
    public SourceObject Parent { get; set; }
    /// <summary>
    /// Atributos XML de este elemento del XML
    /// </summary>
    public Dictionary<string, string> Properties;
    /// <summary>
    /// Hijos de este objeto fuente
    /// </summary>
    public Dictionary<string, SourceObject> Objects;

    /// <summary>
    /// Filled from "#default" directives each time a template is applied to this object, and kept
    /// afterwards.
    /// </summary>
    internal Dictionary<string, default_property> default_property_values;
    public SourceObject()
    {
      this.Properties = new Dictionary<string, string>();
      this.Objects = new Dictionary<string, SourceObject>();
      this.default_property_values = new Dictionary<string, default_property>();
    }

  }
}
