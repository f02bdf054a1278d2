/*
 * Static helpers for the generator. They locate the config file, name the reserved meta-attribute
 * keys, read extra search folders from the machine-wide config, and convert a DKL element tree
 * into a SourceObject tree while forwarding dklgt meta attributes to a Processor as global marks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;

namespace Caltafen
{
    public class GTUtils
    {
        public static string ConfigFileName = "dkleditor.dkcfg";
        /// <summary>
        /// The config file name placed beside the running executable.
        /// </summary>
        public static string DefaultConfigFile
        {
            get
            {
                return Path.Combine(Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName), ConfigFileName);
            }
        }
        /// <summary>
        /// A fixed folder under the machine-wide application data folder; CurrentConfigFile, which
        /// KnowedPaths reads, lives here.
        /// </summary>
        public static string DKLPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Talnoza", "machine", "dkl");
            }
        }

        public static string CurrentConfigFile
        {
            get
            {
                return Path.Combine(DKLPath, ConfigFileName);
            }
        }

        /// <summary>
        /// GT consumes these two keys; every other meta attribute containing dklgt_prefix is
        /// forwarded as a global mark.
        /// </summary>
        public static string dklgt_main_template = "dklgt/main-template";
        public static string dklgt_output_file = "dklgt/output-file";
        public static string dklgt_prefix = "dklgt/";

        /// <summary>
        /// Returns an empty list when the config file is missing. Only direct children of the root
        /// are checked, and duplicate values are kept, leaving GT to skip repeats.
        /// </summary>
        public static List<string> KnowedPaths()
        {
            List<string> result = new List<string>();
            if (!File.Exists(CurrentConfigFile))
            {
                return result;
            }

            Document d = new Document();
            d.LoadFile(CurrentConfigFile);

            foreach (IChild c in d.Root.Childs)
            {
                if (c is Element)
                {
                    Element e = (Element)c;
                    if (e.Name == "dkl:setting" && e.Attributes.ContainsKey("var") && e.Attributes["var"] == "path" && e.Attributes.ContainsKey("value"))
                    {
                        result.Add(e.Attributes["value"]);
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Depth-first recursion: each element becomes a SourceObject holding its attributes, with
        /// its child elements nested under Objects and linked back through Parent.
        /// </summary>
        public static SourceObject sourceObjectFromDKLElement(Processor proc, Element element)
        {
            SourceObject so = new SourceObject();
            // Set before the attributes are copied, so an attribute with the same key overwrites
            // it.
            so.Properties["@@_name"] = element.Name;

            foreach (KeyValuePair<string, string> kv in element.Attributes)
            {
                so.Properties[kv.Key] = kv.Value;
            }

            foreach (IChild c in element.Childs)
            {
                if (c.Type == childTypes.Node)
                {
                    SourceObject child = GTUtils.sourceObjectFromDKLElement(proc, (Element)c);
                    child.Parent = so;
                    // Each child gets a fresh GUID key, so keys never collide and sibling order is
                    // not carried by them.
                    so.Objects[Guid.NewGuid().ToString("N")] = child;
                }
            }

            // This runs after the children are converted, so for the same mark name an ancestor's
            // value overwrites its descendants' values. The key is cut by the prefix length, so
            // dklgt/author becomes author.
            foreach (KeyValuePair<string, string> mt in element.Meta_Attributes)
            {
                if (mt.Key != dklgt_main_template && mt.Key != dklgt_output_file && mt.Key.IndexOf(dklgt_prefix)>=0)
                {
                    proc.GlobalMarks[mt.Key.Substring(dklgt_prefix.Length)] = mt.Value;
                }
            }

            return so;
        }
    }
}
