/*
 * Runs a source program. Settings come from command-line arguments or from an autorun.cml file
 * beside the executable. The source is loaded into a Document, performed unless parse-only mode is
 * set, and turned into XML. When the root carries the main-template meta attribute, a GT object is
 * applied to the document and its Code becomes the output instead. The static settings field is
 * shared by all entry points and gets defaults when RunCode or Run(file) is called first. Every
 * message goes through Print, which filters console output by the hide flags but always records
 * the text in the log buffer that is later written to the log file.
 */
using Caltafen.MetaData;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Caltafen
{
    public class Program
    {
        /// <summary>
        /// Holds every line passed to Print, even those hidden from the console, so the log file
        /// gets the full trace.
        /// </summary>
        private static StringBuilder log = new StringBuilder();
        public static IDictionary<string, object> LicenseInfo { get; set; }

        /// <summary>
        /// Loads source text held in memory instead of a file, creating default Settings if none
        /// exist so JustParse can be read; the template step of Run(file) is not applied here.
        /// </summary>
        public static string RunCode(string code, string GlobalVarId, object Data)
        {
            Document doc = new Document();
            if(Program.settings == null)
            {
                Program.settings = new Settings();
            }
            doc.Load(code);
            if (!Program.settings.JustParse)
            {
                doc = doc.Perform(GlobalVarId, Data);
            }
            return doc.GetXml();
        }
        public static string Run(string file, string GlobalVarId, object Data)
        {
            string pOutput = "";
            Document pDoc = new Document();
            if (Program.settings == null)
            {
                Program.settings = new Settings();
            }
            // A null Encoding, as set by "-encoding:not-set", falls back to UTF-8 for reading the
            // source.
            pDoc.LoadFile(file, Program.settings.Encoding ?? Encoding.UTF8);
            if (!Program.settings.JustParse)
            {
                pDoc = pDoc.Perform(GlobalVarId, Data);
            }
            pOutput = pDoc.GetXml();
            // Root is checked for null before its meta attributes are read; when the template
            // attribute is present, GT's Code replaces the XML output.
            if (pDoc.Root != null && pDoc.Root.Meta_Attributes.ContainsKey(GTUtils.dklgt_main_template))
            {
                GT x = new GT();
                Print("Aplicando plantilla: " + pDoc.Root.Meta_Attributes[GTUtils.dklgt_main_template], false);
                x.Do(pDoc, pDoc.Root.Meta_Attributes[GTUtils.dklgt_main_template]);
                pOutput = x.Code;
            }
            return pOutput;
        }
        /// <summary>
        /// Command-line entry: builds settings, runs the source file, then prints or saves the
        /// output and log, reporting any exception through Print instead of letting it escape.
        /// </summary>
        public static void Run(string[] args)
        {
            try
            {
                string pOutput = "";

                if (args.Length < 1)
                {
                    // With no arguments, each line of autorun.cml becomes one argument, so its
                    // first line must name the source file.
                    string pApp = Path.Combine(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location), "autorun.cml");
                    if (File.Exists(pApp))
                    {
                        args = File.ReadAllLines(pApp);
                    }
                    else
                    {
                        throw new Exception("Argumentos inválidos, debe indicar al menos el archivo de código fuente.");
                    }
                }
                // Replaces any settings left by an earlier call, so every switch comes from this
                // argument list only.
                Program.settings = Settings.LoadArguments(args);
                if (Program.settings.Encoding != null)
                {
                    Console.OutputEncoding = Program.settings.Encoding;
                }
                DateTime pStart = DateTime.Now;
                Print("Iniciado " + pStart.ToString(), false);
                Print("ID de ejecución: " + Program.settings.Id, false);
                // The executable's directory is added to Document.Paths once, with a check that
                // avoids duplicate entries across repeated runs.
                if (!Document.Paths.Contains(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location)))
                {
                    Document.Paths.Add(Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location));
                }
                // The parsed Settings object itself is passed as the run data under the
                // "_run_settings" id.
                pOutput = Run(Program.settings.SourceCodeFile, "_run_settings", Program.settings);
                if (!Program.settings.HideSTDOut)
                {
                    // In dependency-scan mode the include table is printed instead of the document
                    // output.
                    if (Program.settings.ScanDeps)
                    {
                        Program.PrintDeps();
                    }
                    else
                    {
                        Console.WriteLine(pOutput);
                    }
                }
                if (!string.IsNullOrWhiteSpace(Program.settings.OutputFile))
                {
                    string dir = System.IO.Path.GetDirectoryName(Program.settings.OutputFile);
                    if (!string.IsNullOrWhiteSpace(dir) && (!System.IO.Directory.Exists(dir)))
                        System.IO.Directory.CreateDirectory(dir);
                    Print("Output: " + Program.settings.OutputFile, false);
                    // Output falls back to Encoding.Default when the encoding was cleared with
                    // "not-set".
                    File.WriteAllText(Program.settings.OutputFile, pOutput, Program.settings.Encoding ?? Encoding.Default);
                }
                if (!string.IsNullOrWhiteSpace(Program.settings.LogFile))
                {
                    string logdir = System.IO.Path.GetDirectoryName(Program.settings.LogFile);
                    if (!string.IsNullOrWhiteSpace(logdir) && (!System.IO.Directory.Exists(logdir)))
                        System.IO.Directory.CreateDirectory(logdir);
                    Print("Log: " + Program.settings.LogFile, false);
                    File.WriteAllText(Program.settings.LogFile, Program.log.ToString(), Program.settings.Encoding ?? Encoding.Default);
                }
                DateTime pEnd = DateTime.Now;
                Print("Terminado " + pEnd.ToString(), false);
                Print((pEnd - pStart).ToString(), false);
            }
            catch (DKLException e)
            {
                // On failure in scan mode, the includes gathered so far are still printed,
                // followed by a "##" terminator line.
                if (Program.settings != null && Program.settings.ScanDeps)
                {
                    Program.PrintDeps();
                    Console.WriteLine("##");
                }
                // DKLException is reported with its full ToString text, while other exceptions
                // show only their message.
                Print(e.ToString(), true);
            }
            catch (Exception e)
            {
                if (Program.settings != null && Program.settings.ScanDeps)
                {
                    Program.PrintDeps();
                    Console.WriteLine("##");
                }
                Print(e.Message, true);
            }
        }

        /// <summary>
        /// Prints one tab-separated line per include (file name, full path, found flag, line in
        /// parentheses, source file name), wrapped in "##Includes" and "##" markers unless HideLog
        /// is set.
        /// </summary>
        private static void PrintDeps()
        {
            if (!settings.HideLog) Console.WriteLine("##Includes");
            foreach(IncludeFile i in Program.settings.Includes)
            {
                Console.Write(Path.GetFileName(i.FileName) + "\t");
                Console.Write(i.FullPath + "\t");
                Console.Write((i.Founded ? "Founded" : "Not found") + "\t");
                Console.Write("(" + i.Line.ToString() + ")" + "\t");
                Console.Write(Path.GetFileName(i.Source));
                Console.WriteLine();
            }
            if (!settings.HideLog) Console.WriteLine("##");
        }

        /// <summary>
        /// Null until Run(args), RunCode or Run(file) assigns it; Print treats null as "show
        /// everything".
        /// </summary>
        public static Settings settings = null;

        static void Main(string[] args)
        {
            Run(args);
            // Run catches every exception itself, so the process exit code is 0 whether or not the
            // run succeeded.
            Environment.Exit(0);
        }
        /// <summary>
        /// Console rules: without settings everything prints; with HideLog off a message prints
        /// unless it is critical and HideCritical is set; with HideLog on, only critical messages
        /// print, and only when HideCritical is off. For example, -ninja still shows a critical
        /// error, and adding -hide-critical silences it.
        /// </summary>
        private static void Print(string txt, bool critical = false)
        {
            if (settings != null)
            {
                if (!settings.HideLog)
                {
                    if(!(critical && settings.HideCritical))
                        Console.WriteLine(txt);
                } else
                {
                    // The non-short-circuit & gives the same result as && for these two bools.
                    if (!settings.HideCritical & critical)
                        Console.WriteLine(txt);
                }
            }
            else
            {
                Console.WriteLine(txt);
            }
            log.AppendLine(txt);
        }
    }
}
