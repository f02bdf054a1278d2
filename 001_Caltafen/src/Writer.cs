/*
 * Rewrites a Document's element tree as compact source text headed by #def lines. Code first walks
 * the whole tree, gathering counts for element names, for attribute names per element, and for
 * namespace-style prefixes. It then picks the most used prefix as the default and gives every
 * attribute and element a short identifier through fillIDs. Finally codeElement emits the body and
 * records each element's definition as it goes. All statistics and identifier maps are instance
 * fields reset at the start of each Code call, so one Writer can be reused, but concurrent calls
 * on one instance would share them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Caltafen
{
    public class Writer
    {
        private Dictionary<string, string> defsA = new Dictionary<string, string>();
        /// <summary>
        /// Element identifier to its definition text (argument list and quoted name), filled by
        /// codeElement the first time each identifier is written.
        /// </summary>
        private Dictionary<string, string> defsE = new Dictionary<string, string>();
        /// <summary>
        /// Attribute identifier to attribute name; attributes with the same name share one
        /// identifier across all elements.
        /// </summary>
        private Dictionary<string, string> defAtt = new Dictionary<string, string>();
        /// <summary>
        /// Element identifier to element name; codeElement reads it to tell whether an identifier
        /// is just the element's own name.
        /// </summary>
        private Dictionary<string, string> defEle = new Dictionary<string, string>();
        /// <summary>
        /// The prefix dropped from identifiers, chosen by determinarPrefijoPredet; empty when no
        /// name has a prefix.
        /// </summary>
        private string prefijoPredet = "";

        public string Code(Document d)
        {
            // Analysis must run before the default prefix is chosen, and attribute identifiers
            // must be assigned before element identifiers, because fillIDs checks element names
            // against defAtt to avoid clashes.
            prefixes.Clear();
            attributes.Clear();
            elements.Clear();
            this.AnalizeElement((d.Root));
            prefijoPredet = "";
            determinarPrefijoPredet();
            defAtt.Clear();
            defEle.Clear();
            defsA.Clear();
            defsE.Clear();
            foreach (attributeStat a in attributes.Values)
                a.ID = this.fillIDs(a.name, defAtt);
            foreach (elementStat e in elements.Values)
                e.ID = this.fillIDs(e.name, defEle, defAtt);
            // The body is generated before the header because codeElement fills defsE while it
            // runs.
            string s = codeElement(0, d.Root);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string k in this.defAtt.Keys)
            {
                // Only attributes whose identifier differs from their name need a #def. For
                // example, "data-id" gets "data_id" and a definition line, while "id" maps to
                // itself and gets none.
                if (k != this.defAtt[k])
                    sb.AppendLine("#def " + k + " \"" + this.defAtt[k] + "\"");
            }
            foreach (string k in this.defsE.Keys)
            {
                sb.AppendLine("#def " + k + " " + this.defsE[k]);
            }
            sb.AppendLine("");
            sb.AppendLine("");
            sb.Append(s);
            return sb.ToString();
        }
        /// <summary>
        /// Emits i + 1 tabs, so indent level 0 is already one tab deep.
        /// </summary>
        private string indentStr(int i)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            for (int n = 0; n <= i; n++)
            {
                s.Append("\t");
            }
            return s.ToString();
        }
        private string encodeC(string s)
        {
            return encodeCStr(s);
        }
        /// <summary>
        /// Escapes control characters, backslash and both quote characters with C-style sequences
        /// so values fit inside double quotes. For example, a"b becomes a\"b, and a line break
        /// becomes \n.
        /// </summary>
        internal static string encodeCStr(string s)
        {
            string r = "";
            for (int n = 0; n < s.Length; n++)
            {
                char c = s[n];
                switch (c)
                {
                    case '\n':
                        r = r + @"\n";
                        break;
                    case '\t':
                        r = r + @"\t";
                        break;
                    case '\v':
                        r = r + @"\v";
                        break;
                    case '\b':
                        r = r + @"\b";
                        break;
                    case '\r':
                        r = r + @"\r";
                        break;
                    case '\f':
                        r = r + @"\f";
                        break;
                    case '\a':
                        r = r + @"\a";
                        break;
                    case '\\':
                        r = r + @"\\";
                        break;
                    case '\'':
                        r = r + @"\'";
                        break;
                    case '"':
                        r = r + "\\\"";
                        break;
                    default:
                        r = r + c.ToString();
                        break;
                }
            }
            return r;
        }
        private string codeElement(int indent, Element n)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            string args = "";
            bool justName = false;
            // The bare id is enough when the element's id is its own name and it has no positional
            // arguments and no attributes.
            if (this.elements[n.Name].ID == defEle[this.elements[n.Name].ID] && !this.elements[n.Name].HasArgs && n.Attributes.Count == 0)
            {
                s.AppendLine(indentStr(indent) + this.elements[n.Name].ID);
                justName = true;
            }
            else
            {
                // Each element identifier is defined only once, from the first occurrence written.
                // Its definition lists the identifiers of its positional attributes, such as
                // (name, size) "field", or just the quoted name when there are none.
                if (!defsE.ContainsKey(elements[n.Name].ID))
                {
                    string genericArgs = "";
                    if (this.elements[n.Name].HasArgs)
                    {
                        foreach (string ga in this.elements[n.Name].attributes)
                        {
                            if (genericArgs == "")
                                genericArgs = this.attributes[n.Name + ">" + ga].ID;
                            else
                                genericArgs += ", " + this.attributes[n.Name + ">" + ga].ID;
                        }
                        genericArgs = "(" + genericArgs + ")";
                    }
                    defsE.Add(elements[n.Name].ID, genericArgs + " \"" + n.Name + "\"");
                }
                // Positional values follow the same set enumeration as the definition. setAtts
                // kept only attributes present on every occurrence, so each lookup here finds a
                // value.
                if (this.elements[n.Name].HasArgs)
                {
                    foreach (string ga in this.elements[n.Name].attributes)
                    {
                        if (args == "")
                        {
                            args = "\"" + encodeC(n.Attributes[ga]) + "\"";
                        }
                        else
                        {
                            args += ", " + "\"" + encodeC(n.Attributes[ga]) + "\"";
                        }
                    }
                }
                string atts = "";
                // Attributes not used positionally are written as named pairs, for example size =
                // "10".
                foreach (string k in n.Attributes.Keys)
                {
                    if (this.elements[n.Name].HasArgs)
                    {
                        if (!this.elements[n.Name].attributes.Contains(k))
                        {
                            atts += attributes[n.Name + ">" + k].ID + " = \"" + encodeC(n.Attributes[k]) + "\" ";
                        }
                    }
                    else
                    {
                        atts += attributes[n.Name + ">" + k].ID + " = \"" + encodeC(n.Attributes[k]) + "\" ";
                    }
                }

                // Positional and named parts are joined with " ; ", giving a line such as
                // field("a" ; size = "10").
                if (args != "" & atts != "")
                {
                    args = args + " ; " + atts;
                }
                else
                    args = args + atts;
                args = args.Trim();
            }
            if (!string.IsNullOrWhiteSpace(args))
            {
                s.AppendLine(indentStr(indent) + this.elements[n.Name].ID + "(" + args + ")");
            }
            else if (!(justName))
                s.AppendLine(indentStr(indent) + this.elements[n.Name].ID);
            if (n.Childs.Count > 0)
            {
                s.AppendLine(indentStr(indent) + "{");
                foreach (IChild c in n.Childs)
                {
                    if (c is Element)
                    {
                        s.Append(codeElement(indent + 1, (Element)c));
                    }
                    else if (c is TextChild)
                    {
                        s.AppendLine(indentStr(indent) + "\"" + encodeC(((TextChild)c).Text) + "\"");
                    }
                    else if (c is CDataChild)
                    {
                        s.AppendLine(indentStr(indent) + "!\"" + encodeC(((CDataChild)c).Data) + "\"");
                    }
                }
                s.AppendLine(indentStr(indent) + "}");
            }
            // An element with neither attributes nor children gets an explicit empty "{}" block
            // after its name.
            if ((n.Attributes.Count == 0 && n.Childs.Count == 0))
            {
                s.AppendLine(indentStr(indent) + "{}");
            }
            return s.ToString();
        }
        /// <summary>
        /// Maps a name to an identifier. The default prefix is dropped, any other prefix becomes
        /// "prefix.", and hyphens become underscores: with default prefix "x", "x:my-item" gives
        /// "my_item" and "y:item" gives "y.item". A name already mapped to the same identifier
        /// reuses it. A different name that produces a taken identifier gets the first free numeric
        /// suffix, so "data_id" after "data-id" becomes "data_id1".
        /// </summary>
        private string fillIDs(string name, Dictionary<string, string> dic, Dictionary<string, string> dic2 = null)
        {
            string prefix = "";
            string atName = "";
            if (name.IndexOf('>') >= 0)
                name = name.Split('>')[1];
            if (name.IndexOf(':') > 0)
            {
                prefix = name.Split(':')[0];
                atName = name.Split(':')[1];
            }
            else
                atName = name;
            string finalName = "";
            if (prefix == prefijoPredet && prefix != "")
                finalName = atName.Replace('-', '_');
            else if (prefix != "")
                finalName = prefix.Replace('-', '_') + "." + atName.Replace('-', '_');
            else finalName = atName.Replace('-', '_');
            if (dic.ContainsKey(finalName))
            {
                if (dic[finalName] != name)
                {
                    int x = 0;
                    string fin = finalName;
                    while (dic.ContainsKey(fin))
                    {
                        x++;
                        fin = finalName + x.ToString();
                    }
                    finalName = fin;
                    dic.Add(finalName, name);
                }
            }
            else
            {
                // For elements, dic2 holds attribute identifiers. On a clash the name is rebuilt
                // with its prefix kept even when it is the default, and then numbered until it is
                // free in both maps. With default prefix "x" and an attribute "item", element
                // "x:item" becomes "x.item", while an unprefixed element "item" becomes "item1".
                if (dic2 != null)
                {
                    if (dic2.ContainsKey(finalName))
                    {
                        int x = 0;
                        string fin = "";
                        if (prefix != "")
                            finalName = prefix.Replace('-', '_') + "." + atName.Replace('-', '_');
                        else finalName = atName.Replace('-', '_');
                        fin = finalName;
                        while (dic2.ContainsKey(fin) || dic.ContainsKey(fin))
                        {
                            x++;
                            fin = finalName + x.ToString();
                        }
                        finalName = fin;
                    }
                }
                dic.Add(finalName, name);
            }
            return finalName;
        }

        /// <summary>
        /// Picks the prefix with the highest Total; on a tie the first one met keeps its place
        /// because the comparison is strict.
        /// </summary>
        private void determinarPrefijoPredet()
        {
            prefixStat res = null;
            foreach (var x in this.prefixes.Values)
            {
                if (res == null)
                    res = x;
                else if (x.Total > res.Total)
                    res = x;
            }
            if (res == null)
            {
                this.prefijoPredet = "";
                return;
            }
            this.prefijoPredet = res.prefix;
        }

        private Dictionary<string, prefixStat> prefixes = new Dictionary<string, prefixStat>();
        private Dictionary<string, attributeStat> attributes = new Dictionary<string, attributeStat>();
        private Dictionary<string, elementStat> elements = new Dictionary<string, elementStat>();

        /// <summary>
        /// Depth-first walk that counts elements per name and per prefix, records attribute usage,
        /// and narrows each element's positional attribute set. Only Element children are visited.
        /// </summary>
        private void AnalizeElement(Element element)
        {
            prefixStat pref = null;
            elementStat e = null;
            if (element.Name.IndexOf(':') > 0)
            {
                if (prefixes.ContainsKey(element.Name.Split(':')[0]))
                {
                    pref = prefixes[element.Name.Split(':')[0]];
                }
                else
                {
                    pref = new prefixStat();
                    pref.prefix = element.Name.Split(':')[0];
                    prefixes.Add(pref.prefix, pref);
                }
                // A prefix is counted only when the colon is past position 0, so a name such as
                // ":a" has no prefix.
                pref.elements++;
            }
            if (elements.ContainsKey(element.Name))
            {
                e = elements[element.Name];
            }
            else
            {
                e = new elementStat();
                if (element.Name.IndexOf(':') > 0)
                {
                    e.prefix = element.Name.Split(':')[0];
                    e.name = element.Name;
                }
                else
                {
                    e.prefix = "";
                    e.name = element.Name;
                }

                elements.Add(element.Name, e);
            }
            e.count += 1;
            foreach (KeyValuePair<string, string> att in element.Attributes)
            {
                AnalizeAttribute(e, att.Key);
            }

            setAtts(e, element);

            foreach (IChild c in element.Childs)
            {
                if (c is Element)
                {
                    AnalizeElement((Element)c);
                }
            }
        }

        /// <summary>
        /// Attribute statistics are keyed "element&gt;attribute", so the same attribute on two
        /// elements is counted separately. A prefixed attribute adds to its prefix's attribute
        /// count on every occurrence.
        /// </summary>
        private void AnalizeAttribute(elementStat e, string name)
        {
            attributeStat a = null;
            prefixStat pref = null;
            string key = e.name + ">" + name;
            if (attributes.ContainsKey(key))
            {
                a = attributes[key];
                if (!string.IsNullOrWhiteSpace(a.prefix))
                {
                    pref = prefixes[a.prefix];
                    pref.attributes++;
                }
            }
            else
            {
                a = new attributeStat();
                a.element = e;
                a.name = name;
                if (name.IndexOf(':') > 0)
                {
                    if (prefixes.ContainsKey(name.Split(':')[0]))
                    {
                        pref = prefixes[name.Split(':')[0]];
                        a.prefix = pref.prefix;
                    }
                    else
                    {
                        pref = new prefixStat();
                        pref.prefix = name.Split(':')[0];
                        a.prefix = pref.prefix;
                        prefixes.Add(pref.prefix, pref);
                    }
                    pref.attributes++;
                }
                attributes.Add(key, a);
            }
            a.count += 1;
        }

        /// <summary>
        /// On the first occurrence of an element name, up to five of its attribute names become
        /// candidates for positional use. Each later occurrence removes the candidates it lacks, so
        /// the set ends as the candidates common to every occurrence; for example {name, size}
        /// meeting an occurrence with only name leaves {name}.
        /// </summary>
        private void setAtts(elementStat e, Element n)
        {
            if (e.attributes == null)
            {
                e.attributes = new HashSet<string>();
                int max = 5;
                int c = 1;
                foreach (string x in n.Attributes.Keys)
                {
                    if (c > max)
                        break;
                    e.attributes.Add(x);
                    c++;
                }
            }
            else
            {
                HashSet<string> todel = new HashSet<string>();
                foreach (string x in e.attributes)
                {
                    if (!(n.Attributes.ContainsKey(x)))
                        todel.Add(x);
                }
                foreach (string x in todel)
                {
                    e.attributes.Remove(x);
                }
            }
        }

    }
}
