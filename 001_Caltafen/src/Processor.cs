/*
 * Fills a text template from a tree of SourceObject nodes. Build reads the template and
 * substitutes global marks. CreateReplaceMap then swaps each marker, meaning Mark followed by Mark
 * or '<' up to the next '>', for a unique placeholder and records the marker text.
 * ApplySourceObject resolves every placeholder against the current object: <name> comes from its
 * properties or defaults, and Mark-led directives handle foreach, first and default, with foreach
 * recursing into each child object over its own sub-template. Before and after events let handlers
 * skip a step, change its value or file, or append to or replace the generated text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Caltafen
{
  /// <summary>
  /// Procesador de plantillas
  /// </summary>
  public class Processor
  {

    #region eventos
    /// <summary>
    /// El evento <c>BeforePropertySet</c>
    /// <remarks>Se lanza antes de asignar el valor a una propiedad en el código fuente</remarks>
    /// </summary>
    public event EventHandler<EventPropertySet> BeforePropertySet;

    /// <summary>
    /// El evento <c>AfterPropertySet</c>
    /// <remarks>Se lanza despues de asignar el valor a una propiedad en el código fuente</remarks>
    /// </summary>
    public event EventHandler<EventPropertySet> AfterPropertySet;

    public event EventHandler<EventProcessorArgs> BeforeApplyTemplate;
    public event EventHandler<EventProcessorArgs> AfterApplyTemplate;


    /// <summary>
    /// Método que ayuda a la clase a generar el evento <c>BeforePropertySet</c>
    /// </summary>
    public virtual void RaiseBeforePropertySet(EventPropertySet e)
    {
      // Nothing happens when no handler is attached; callers read back the fields that handlers
      // change on e.
      if (BeforePropertySet == null)
      {
        return;
      }
      BeforePropertySet(this, e);
    }

    /// <summary>
    /// Método que ayuda a la clase a generar el evento <c>AfterPropertySet</c>
    /// </summary>
    public virtual void RaiseAfterPropertySet(EventPropertySet e)
    {
      if (AfterPropertySet == null)
      {
        return;
      }
      AfterPropertySet(this, e);
    }

    public virtual void RaiseBeforeApplyTemplate(EventProcessorArgs e)
    {
      if (BeforeApplyTemplate == null)
      {
        return;
      }
      BeforeApplyTemplate(this, e);
    }

    public virtual void RaiseAfterApplyTemplate(EventProcessorArgs e)
    {
      if (AfterApplyTemplate == null)
      {
        return;
      }
      AfterApplyTemplate(this, e);
    }

    #endregion

    #region propiedades

    /// <summary>
    /// Folder that foreach template file names are combined with.
    /// </summary>
    public string TemplatePath { get; set; }
    /// <summary>
    /// Each key, prefixed with Mark, is replaced in the text by its value before markers are read.
    /// </summary>
    public Dictionary<string, string> GlobalMarks { get; set; }
    /// <summary>
    /// Starts every marker and global mark; the constructor sets it to '#'.
    /// </summary>
    public char Mark { get; set; }
    /// <summary>
    /// Holds the template text while Build runs and the final text after it.
    /// </summary>
    public string Result { get; set; }


    #endregion

    #region métodos internos

    public Processor()
    {
      this.GlobalMarks = new Dictionary<string, string>();
      this.Mark = '#';
    }

    #endregion

    #region métodos públicos

    /// <summary>
    /// Placeholder map of the last Build's top-level template.
    /// </summary>
    private Dictionary<string, string> CurrentMap;

    /// <summary>
    /// Global marks are replaced first, so their values may carry markers that CreateReplaceMap
    /// then picks up; the finished text is written to outFile in the given encoding.
    /// </summary>
    public void Build(SourceObject sourceItem, string inFile, string outFile, Encoding encoding)
    {
      this.CurrentMap = null;
      this.Result = Document.ReadAllText(inFile);
      this.ReplaceGlobalMarks();
      string code = this.Result;
      this.CurrentMap = CreateReplaceMap(ref code);
      ApplySourceObject(sourceItem, this.CurrentMap, ref code);
      this.Result = code;
      File.WriteAllText(outFile, this.Result, encoding);
    }

    /// <summary>
    /// Turns default directives in the map into fallback properties of obj, then blanks those
    /// entries so that ApplySourceObject removes their placeholders. A '|' form names another
    /// property to read; a '=' form gives a constant value.
    /// </summary>
    private void ApplyDirectives(SourceObject obj, Dictionary<string, string> map)
    {
      var remove = new HashSet<string>();

      foreach(var item in map)
      {
        // An entry whose parsing throws is passed over by the empty catch and keeps its text in
        // the map.
        try
        {

          // For the value #default(title|caption> the Substring calls leave title|caption>, the
          // last character is dropped, and d is title|caption, giving name title and value
          // caption.
          if (item.Value.Trim().IndexOf("#") == 0 && item.Value.Substring(1).ToLower().IndexOf("default") == 0)
          {

            var d = item.Value.Substring(1).Substring(7).Trim().Substring(1);
            d = d.Substring(0, d.Length - 1);
            if (d.IndexOf('|') > 0)
            {
              var dp = new default_property();
              dp.name = d.Split('|')[0].Trim();
              dp.value = d.Split('|')[1].Trim();
              obj.default_property_values[dp.name] = dp;
            }
            else if (d.IndexOf('=') > 0)
            {
              // With '=' the value keeps its surrounding spaces and is marked constant. A d with
              // neither separator past position zero registers nothing but is still blanked.
              var dp = new default_property();
              dp.name = d.Split('=')[0].Trim();
              dp.value = d.Split('=')[1];
              dp.is_constant = true;
              obj.default_property_values[dp.name] = dp;
            }
            remove.Add(item.Key);
          }
        }
        catch (Exception)
        {
        }
      }

      // Blanking happens in a second loop because changing a Dictionary value while enumerating it
      // throws.
      foreach(var item in remove)
      {
        map[item] = "";
      }

    }

    /// <summary>
    /// Replaces every placeholder of map in code, using source; directives are applied first so
    /// that defaults exist before any &lt;name&gt; lookup.
    /// </summary>
    public void ApplySourceObject(SourceObject source, Dictionary<string, string> map, ref string code)
    {
      ApplyDirectives(source, map);
      foreach (var item in map)
      {
        // Blank values, processed directives included, just remove the placeholder.
        if (string.IsNullOrWhiteSpace(item.Value))
        {
          code = code.Replace(item.Key, "");
        }
        else if (item.Value[0] == openBlock)
        {
          var src = source;
          string name = item.Value.Substring(1, item.Value.Length - 2);
          string result = null;
          bool ignoreDefault = false;
          // Each leading '!' moves one level up the Parent chain, stopping at the root, and turns
          // off defaults; <!!x> reads x from the grandparent.
          while (name.Trim().IndexOf('!') == 0)
          {
            name = name.Substring(1);
            ignoreDefault = true;
            if (src.Parent == null) break;
            src = src.Parent;
          }
          // An own property wins; otherwise a default gives either its constant value or the value
          // of the property it names. If neither resolves, result stays null and the placeholder
          // is left in code.
          if (src.Properties.ContainsKey(name))
          {
            result = src.Properties[name];
          }
          else if (!ignoreDefault && src.default_property_values.ContainsKey(name))
          {
            if (src.default_property_values[name].is_constant)
            {
              result = src.default_property_values[name].value;
            }
            else
            {
              if (src.Properties.ContainsKey(src.default_property_values[name].value))
              {
                result = src.Properties[src.default_property_values[name].value];
              }
            }
          }

          if (result != null)
          {
            var e = new EventPropertySet();
            e.Current = src;
            e.PropertyName = name;
            e.PropertyValue = result;
            e.CodeBase = null;

            // Handlers may skip the property, change PropertyValue, or set Code, which is appended
            // to the end of the whole code.
            RaiseBeforePropertySet(e);
            if (!e.Skip)
            {
              if (!string.IsNullOrWhiteSpace(e.Code))
              {
                code = code + e.Code;
              }
              code = code.Replace(item.Key, e.PropertyValue);
              e.CodeBase = code;
              e.Code = null;
              e.flgReplaceCodeBase = false;

              // After the replacement, handlers see the text in CodeBase; any Code they set is
              // appended, or replaces the whole text when flgReplaceCodeBase is true.
              RaiseAfterPropertySet(e);
              if (!string.IsNullOrWhiteSpace(e.Code))
              {
                if (e.flgReplaceCodeBase)
                {
                  code = e.Code;
                }
                else
                {
                  code = code + e.Code;
                }
              }
            }

          }

        }
        else if (item.Value[0] == Mark)
        {


          // The argument is the text after the mark, foreach and one more character, excluding the
          // final '>', split on ':' into a file name and an optional attribute name.
          if (item.Value.ToLower().IndexOf($"{this.Mark}foreach") >= 0)
          {
            //#foreach([fichero]:[atributo]
            var arg = item.Value.Substring("foreach".Length + 2, item.Value.Length - "foreach".Length - 3).Split(':');
            string strTemplateFile = null;
            string strTemplateText = null;
            string trs = null;
            switch (arg.Length)
            {
              case 1:
                strTemplateFile = Path.Combine(this.TemplatePath, arg[0].Trim());
                strTemplateText = Document.ReadAllText(strTemplateFile);
                trs = null;
                // Every child object is rendered with the same template file. Each copy gets
                // global marks, a fresh placeholder map and a recursive ApplySourceObject with the
                // child as source, so its markers read the child's properties and nested foreach
                // markers iterate its own children.
                foreach (KeyValuePair<string, SourceObject> keyValuePair in source.Objects)
                {
                  var strTmpTxt = strTemplateText;
                  var evapp = new EventProcessorArgs() { Current = keyValuePair.Value, Skip = false, TemplateFileName = arg[0].Trim(), CodeBase = null };
                  RaiseBeforeApplyTemplate(evapp);
                  if (!string.IsNullOrWhiteSpace(evapp.Code))
                  {
                    strTmpTxt += evapp.Code;
                  }
                  if (!evapp.Skip)
                  {
                    // A handler may name another file, which is then read from TemplatePath in
                    // place of the text above.
                    if (evapp.TemplateFileName != arg[0].Trim())
                    {
                      strTmpTxt = Document.ReadAllText(Path.Combine(this.TemplatePath, evapp.TemplateFileName));
                    }
                    ReplaceGlobalMarks(ref strTmpTxt);
                    Dictionary<string, string> map2 = CreateReplaceMap(ref strTmpTxt);
                    ApplySourceObject(keyValuePair.Value, map2, ref strTmpTxt);

                    evapp = new EventProcessorArgs() { Current = keyValuePair.Value, Skip = false, TemplateFileName = arg[0].Trim(), CodeBase = strTmpTxt, flgReplaceCodeBase = false };
                    RaiseAfterApplyTemplate(evapp);
                    if (!string.IsNullOrWhiteSpace(evapp.Code))
                    {
                      if (evapp.flgReplaceCodeBase)
                      {
                        strTmpTxt = evapp.Code;
                      }
                      else
                      {
                        strTmpTxt += evapp.Code;
                      }
                    }
                    // Each rendered child is preceded by \r\n. trs starts null, so with no
                    // rendered children the Replace below removes the placeholder.
                    trs = trs + "\r\n" + strTmpTxt;
                  }
                }
                code = code.Replace(item.Key, trs);
                break;
              case 2:
                trs = null;
                foreach (KeyValuePair<string, SourceObject> keyValuePair2 in source.Objects)
                {
                  // The '*' in the file name is replaced by the child's value for the untrimmed
                  // attribute name: item_*.tpl with type list reads item_list.tpl. Children
                  // without the attribute, or whose file does not exist, are skipped.
                  if (keyValuePair2.Value.Properties.ContainsKey(arg[1]))
                  {
                    strTemplateFile = Path.Combine(this.TemplatePath, arg[0].Trim().Replace("*", keyValuePair2.Value.Properties[arg[1]]));
                    if (File.Exists(strTemplateFile))
                    {
                      var evapp = new EventProcessorArgs() { Current = keyValuePair2.Value, Skip = false, TemplateFileName = Path.GetFileName(strTemplateFile), CodeBase = null };
                      RaiseBeforeApplyTemplate(evapp);
                      if (!evapp.Skip)
                      {
                        if (evapp.TemplateFileName != Path.GetFileName(strTemplateFile))
                        {
                          strTemplateFile = Path.Combine(this.TemplatePath, evapp.TemplateFileName);
                        }
                        strTemplateText = Document.ReadAllText(strTemplateFile);
                        string strTmpTxt = strTemplateText;
                        if (!string.IsNullOrWhiteSpace(evapp.Code))
                        {
                          strTmpTxt += evapp.Code;
                        }

                        ReplaceGlobalMarks(ref strTmpTxt);
                        Dictionary<string, string> map3 = CreateReplaceMap(ref strTmpTxt);
                        ApplySourceObject(keyValuePair2.Value, map3, ref strTmpTxt);

                        evapp = new EventProcessorArgs() { Current = keyValuePair2.Value, Skip = false, TemplateFileName = Path.GetFileName(strTemplateFile), flgReplaceCodeBase = false, CodeBase = strTmpTxt };
                        RaiseAfterApplyTemplate(evapp);
                        if (!string.IsNullOrWhiteSpace(evapp.Code))
                        {
                          if (evapp.flgReplaceCodeBase)
                          {
                            strTmpTxt = evapp.Code;
                          }
                          else
                          {
                            strTmpTxt += evapp.Code;
                          }
                        }
                        trs = trs + "\r\n" + strTmpTxt;
                      }
                    }
                  }
                }
                code = code.Replace(item.Key, trs);
                break;
              // Other argument counts leave the placeholder in code.
              default:
                break;
            }

          }
          else if (item.Value.ToLower().IndexOf($"{this.Mark}first") >= 0)
          {
            //#first(attribute|value|attribute) map to <attribute value of first element with this value in this attribute> else map to ""
            //#first(name|attribute|value|attribute) map to <attribute value of first element named name (any name with *) with this value in this attribute> else map to ""
            var cmd = item.Value.Substring("first".Length + 2, item.Value.Length - "first".Length - 3).Split('|');
            // Without a match, or with a part count other than three or four, the marker becomes
            // empty text. For #first(kind|main|id> the first child whose kind is main and which
            // has id supplies its id.
            var trs = "";

            if (source.Objects != null)
            {
              foreach (var obj in source.Objects)
              {
                if (cmd.Length == 3)
                {
                  if (obj.Value.Properties.ContainsKey(cmd[0]) && obj.Value.Properties[cmd[0]] == cmd[1] && obj.Value.Properties.ContainsKey(cmd[2]))
                  {
                    trs = obj.Value.Properties[cmd[2]];
                    break;
                  }
                }
                else
                {
                  if (cmd.Length == 4)
                  {
                    // The four-part form also requires the child's @@_name property to equal the
                    // first part, or the first part to be *.
                    if (obj.Value.Properties.ContainsKey("@@_name")
                      && (obj.Value.Properties["@@_name"] == cmd[0] || cmd[0] == "*")
                      && obj.Value.Properties.ContainsKey(cmd[1])
                      && obj.Value.Properties[cmd[1]] == cmd[2]
                      && obj.Value.Properties.ContainsKey(cmd[3]))
                    {
                      trs = obj.Value.Properties[cmd[3]];
                      break;
                    }
                  }
                }
              }
            }

            code = code.Replace(item.Key, trs);
          }
        }
      }
    }

    /// <summary>
    /// Scans text once, replacing each marker with a %-delimited GUID of 32 hex digits and mapping
    /// it to the marker text after the first Mark, closing '&gt;' included. For #&lt;ab&gt; at
    /// index i, j stops at 4 on the '&gt;', the map value is &lt;ab&gt;, and those five characters
    /// become the placeholder.
    /// </summary>
    private Dictionary<string, string> CreateReplaceMap(ref string text)
    {
      var map = new Dictionary<string, string>();
      for (int i = 0; i < text.Length; i++)
      {
        if (text[i] == Mark)
        {
          if (i < text.Length - 1)
          {
            if (text[i + 1] == Mark || text[i + 1] == openBlock)
            {
              int j = 1;
              // The bound is checked before the text index; a marker with no closing ">" is left as
              // it is.
              while (i + j < text.Length && text[i + j] != closeBlock)
              {
                j++;
              }
              // No '>' follows, so no later marker can close either, and the scan ends.
              if (i + j >= text.Length) break;

              var gid = "%" + Guid.NewGuid().ToString().Replace("-", "") + "%";
              var sValue = text.Substring(i + 1, j);
              text = text.Substring(0, i) + gid + text.Substring(j + i + 1);
              map.Add(gid, sValue);
              i += gid.Length - 1;
            }
          }
        }
      }
      return map;
    }

    public void ReplaceGlobalMarks()
    {
      string code = this.Result;
      ReplaceGlobalMarks(ref code);
      this.Result = code;
    }

    /// <summary>
    /// Replacements run in the dictionary's enumeration order, so an earlier value can contain
    /// marks that later keys replace.
    /// </summary>
    public void ReplaceGlobalMarks(ref string code)
    {
      foreach(KeyValuePair<string, string> keyValuePair in GlobalMarks)
      {
        code = code.Replace(this.Mark.ToString() + keyValuePair.Key, keyValuePair.Value);
      }
    }

    /// <summary>
    /// Delimit &lt;name&gt; markers and end every marker found by CreateReplaceMap.
    /// </summary>
    const char openBlock = '<';
    const char closeBlock = '>';
    #endregion

  }
}
