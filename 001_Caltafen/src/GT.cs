/*
 * Turns a source document into generated text. Do(srcFile) rebuilds the shared Document.Paths
 * search list, loads the file as DKL or else as XML, and settles the main template from the
 * template argument or the root's meta attribute before handing off to DoPrivate. DoPrivate finds
 * the template in the search folders, converts the root element into a SourceObject tree, runs a
 * Processor into an output file and reads that file back into Code. The Document overloads skip
 * path setup and loading, so they rely on the root already carrying the main-template meta
 * attribute, which DoPrivate reads directly. Play then treats Code as document source and replaces
 * it with the performed result as XML.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Diagnostics;

namespace Caltafen
{
    public class GT
    {
        StringBuilder log = new StringBuilder();
        string code = "";

        public string Log { get { return log.ToString(); } }
        public string Code { get { return code; } }

        /// <summary>
        /// When true, a source that has neither a template argument nor the main-template meta
        /// attribute yields its raw text in Code instead of throwing.
        /// </summary>
        public bool NoRequireTemplate = false;

        public void Do(Document d)
        {
            Do(d, "");
        }

        public void Do(Document d, string template)
        {
            DoPrivate(d);
        }

        public void Do(string srcFile)
        {
            Do(srcFile, "");
        }

        public void Do(string srcFile, string template)
        {
            // Cleared first so that an early return or a throw leaves no output from a previous
            // run.
            code = "";
            log.Clear();

            // The search order is the source folder, then the executable folder, then configured
            // paths. The list is static, so the source folder is put back in front on each call.
            string srcDir = Path.GetDirectoryName(srcFile);
            if (!string.IsNullOrWhiteSpace(srcDir))
            {
                string[] others = Document.Paths.Where(p => p != srcDir).ToArray();
                Document.Paths.Clear();
                Document.Paths.Add(srcDir);
                Document.Paths.UnionWith(others);
            }

            // The running program's folder goes after the source folder, and only when it is not
            // already listed.
            if (!Document.Paths.Contains(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location)))
            {
                Document.Paths.Add(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location));
            }

            // Folders from the machine-wide config file go last; any already present are skipped.
            foreach (string path in GTUtils.KnowedPaths())
            {
                if (!Document.Paths.Contains(path))
                {
                    Document.Paths.Add(path);
                }
            }

            Document d = new Document();
            // DKL parsing is tried first, and the file is read as XML only if that throws. If both
            // fail, the exception message joins the two inner messages with '|'.
            try
            {
                d.LoadFile(srcFile);
            }
            catch (Exception ex1)
            {
                try
                {
                    d.LoadXmlFile(srcFile);
                }
                catch (Exception ex2)
                {
                    throw new Exception("No se puede leer el archivo indicado, asegúrese que el formato es DKL o XML." + ex1.Message + "|" + ex2.Message);
                }
            }

            // An explicit template argument overwrites any main-template meta attribute on the
            // root. Without one, the attribute must be present.
            if (string.IsNullOrWhiteSpace(template))
            {
                if (!d.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_main_template))
                {
                    if (NoRequireTemplate)
                    {
                        code = Document.ReadAllText(srcFile);
                        return;
                    }
                    else
                    {
                        throw new Exception("No está definido el Meta-atributo del nodo raíz '" + GTUtils.dklgt_main_template + "'. Use una sentencia #set \"" + GTUtils.dklgt_main_template + "\" \"archivo_plantilla.ext\"");
                    }
                }
            }
            else
            {
                d.Root.Meta_Attributes[GTUtils.dklgt_main_template] = template;
            }

            // The source file's folder becomes the base for an output file name that has no folder
            // part.
            DoPrivate(d, Path.GetDirectoryName(srcFile));
        }

        private void DoPrivate(Document d, string outputPath = "")
        {
            Processor p = new Processor();

            string templatePath = "";
            // The first folder in Document.Paths order that holds the named template wins. If none
            // does, templatePath stays empty and the existence check below throws.
            foreach (string path in Document.Paths)
            {
                if (File.Exists(Path.Combine(path, d.Root.Meta_Attributes[GTUtils.dklgt_main_template])))
                {
                    templatePath = Path.Combine(path, d.Root.Meta_Attributes[GTUtils.dklgt_main_template]);
                    break;
                }
            }

            if (!File.Exists(templatePath))
            {
                throw new Exception("No existe el archivo de plantilla '" + Path.GetFileName(templatePath) + "' correspondiente al nodo raíz.");
            }

            // The Processor is given the template's folder, not the file itself.
            p.TemplatePath = Path.GetDirectoryName(templatePath);
            if (!Directory.Exists(p.TemplatePath))
            {
                throw new Exception("No existe la ubicación: " + p.TemplatePath);
            }

            // By default output goes to a uniquely named temp file, which is deleted after Code
            // has been read.
            string outfile = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".tmp");
            bool temporalOutput = true;

            if (d.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_output_file))
            {
                outfile = d.Root.Meta_Attributes[GTUtils.dklgt_output_file];
                // A name containing no / or \ is put in outputPath. For example, out.cs with
                // source C:\proj\a.dkl becomes C:\proj\out.cs, while gen/out.cs is kept as given.
                // When called through the Document overloads, outputPath is empty and a bare name
                // stays relative to the working directory.
                if (outfile.IndexOf('/') < 0 && outfile.IndexOf('\\') < 0)
                {
                    outfile = Path.Combine(outputPath, outfile);
                }

                // Missing folders on the output path are created so that Build can write the file.
                if (!string.IsNullOrEmpty(Path.GetDirectoryName(outfile)) && !Directory.Exists(Path.GetDirectoryName(outfile)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(outfile));
                }
                temporalOutput = false;
            }

            SourceObject so = GTUtils.sourceObjectFromDKLElement(p, d.Root);
            p.Build(so, templatePath, outfile, Encoding.UTF8);

            // If Build wrote no file, Code stays empty.
            if (File.Exists(outfile))
            {
                code = Document.ReadAllText(outfile);
            }

            if (temporalOutput)
            {
                File.Delete(outfile);
            }
        }

        /// <summary>
        /// Reads the current Code as document source, so a Do call must already have filled it;
        /// Code is then overwritten with the XML of the performed document.
        /// </summary>
        public void Play()
        {
            Document d = new Document();
            d.Load(Code);
            code = d.Perform().GetXml();
        }
    }
}
