/*
 * Turns command-line arguments into a Settings object. The first argument names the source file,
 * and the rest are case-insensitive switches written as -key or -key:value. Unknown switches are
 * ignored, and switches that need no value ignore any value given. After all arguments are read, a
 * run Id is ensured and substituted for @id in the output and log paths, so -id may appear
 * anywhere in the list. The Includes list is created on first access and holds the include records
 * that Program.PrintDeps reports.
 */
using Caltafen.MetaData;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Caltafen
{
    public class Settings
    {
        public string DebugProgName { get; set; }
        public string SourceCodeFile { get; set; }
        public bool JustParse { get; set; }
        public string OutputFile { get; set; }
        public Encoding Encoding { get; set; }
        public bool HideSTDOut { get; set; }
        public bool HideLog { get; set; }
        public string LogFile { get; set; }
        public string Id { get; set; }
        public bool HideCritical { get; set; }
        public bool SkipNotFoundIncludes { get; set; }
        public bool SkipAllIncludes { get; set; }
        public List<string> Arguments { get; set; }
        public bool StepByStep { get; set; }
        public bool ScanDeps { get; set; }
        private List<IncludeFile> _includes;
        /// <summary>
        /// Created lazily and never null; with no setter, every caller shares the same list for the
        /// life of this Settings.
        /// </summary>
        public IList<IncludeFile> Includes
        {
            get
            {
                if(_includes == null)
                {
                    _includes = new List<IncludeFile>();
                }
                return _includes;
            }
        }

        public Settings()
        {
            // The default matches the "-encoding:utf8bom" choice, a UTF-8 encoding constructed to
            // emit a byte order mark.
            this.Encoding = new UTF8Encoding(true);
        }

        /// <summary>
        /// Expects at least one argument, since args[0] is read unconditionally;
        /// Program.Run(string[]) makes sure of this before calling.
        /// </summary>
        public static Settings LoadArguments(string[] args)
        {
            Settings pSettings = new Settings();
            pSettings.SourceCodeFile = args[0];
            // A name without an extension gets ".dkl": "main" becomes "main.dkl". A trailing dot
            // opts out, since "main." becomes "main..dkl" and the Replace then strips it back to
            // "main".
            if (string.IsNullOrWhiteSpace(Path.GetExtension(pSettings.SourceCodeFile)))
            {
                pSettings.SourceCodeFile += ".dkl";
                if (pSettings.SourceCodeFile.IndexOf("..dkl") > 0)
                {
                    pSettings.SourceCodeFile = pSettings.SourceCodeFile.Replace("..dkl", "");
                }
            }

            // Arguments keeps the whole list, including the source file at index 0.
            pSettings.Arguments = new List<string>(args);

            // Starts at 1 because args[0] is the source file, not a switch.
            for (int n = 1; n < args.Length; n++)
            {
                string pA = args[n].Trim();
                String pKey = "";
                string pValue = "";
                if (!string.IsNullOrWhiteSpace(pA))
                {
                    // Only the first colon splits key from value, so "-output:C:\out\a.xml" gives
                    // key "-output" and value "C:\out\a.xml". A colon at position 0 is not a
                    // separator, so the whole text becomes the key.
                    if (pA.IndexOf(':') > 0)
                    {
                        pKey = pA.Split(':')[0];
                        pValue = pA.Substring(pA.IndexOf(':') + 1);
                    }
                    else
                    {
                        pKey = pA;
                    }
                    // Keys are trimmed and lower-cased, so "-Parse" and " -parse" both match;
                    // values keep their original case.
                    switch (pKey.Trim().ToLower())
                    {
                        case "-id":
                            pSettings.Id = pValue.Trim();
                            break;
                        case "-stepbystep":
                            pSettings.StepByStep = true;
                            break;
                        case "-debugfile":
                            pSettings.DebugProgName = pValue;
                            break;
                        case "-parse":
                            pSettings.JustParse = true;
                            break;
                        case "-output":
                            pSettings.OutputFile = pValue;
                            break;
                        case "-hide-critical":
                            pSettings.HideCritical = true;
                            break;
                        case "-hide-output":
                            pSettings.HideSTDOut = true;
                            break;
                        case "-hide-log":
                            pSettings.HideLog = true;
                            break;
                        // Shorthand that sets both HideLog and HideSTDOut.
                        case "-ninja":
                            pSettings.HideLog = true;
                            pSettings.HideSTDOut = true;
                            break;
                        case "-encoding":
                            // Encoding names are case-insensitive. An unrecognised name leaves the
                            // current encoding unchanged, while "not-set" clears it so callers use
                            // their own fallbacks.
                            switch(pValue.ToLower())
                            {
                                case "utf8":
                                    pSettings.Encoding = Encoding.UTF8;
                                    break;
                                case "default":
                                    pSettings.Encoding = System.Text.Encoding.Default;
                                    break;
                                case "utf8bom":
                                    pSettings.Encoding =  new UTF8Encoding(true);
                                    break;
                                case "utf7":
                                    pSettings.Encoding = Encoding.UTF7;
                                    break;
                                case "utf32":
                                    pSettings.Encoding = Encoding.UTF32;
                                    break;
                                case "unicode":
                                    pSettings.Encoding = Encoding.Unicode;
                                    break;
                                case "ascii":
                                    pSettings.Encoding = System.Text.Encoding.ASCII;
                                    break;
                                case "not-set":
                                    pSettings.Encoding = null;
                                    break;
                            }
                            break;
                        case "-log":
                            pSettings.LogFile = pValue;
                            break;
                        case "-scandeps":
                        // Dependency scanning implies parse-only mode and tolerates missing
                        // includes, so a scan can list all includes without performing the
                        // program.
                        case "-deps":
                            pSettings.ScanDeps = true;
                            pSettings.JustParse = true;
                            pSettings.SkipNotFoundIncludes = true;
                            break;
                        case "-skip-not-found-includes":
                            pSettings.SkipNotFoundIncludes = true;
                            break;
                        case "-skip-all-includes":
                            pSettings.SkipAllIncludes = true;
                            break;

                    }
                }
            }
            // Without -id, a new GUID is used in its 32-digit "N" form, with no hyphens.
            if (string.IsNullOrWhiteSpace(pSettings.Id)) pSettings.Id = Guid.NewGuid().ToString("N");
            // "@id" in paths is replaced only after the Id is known. For example,
            // "-output:out/@id.xml -id:run1" writes to "out/run1.xml".
            if(!string.IsNullOrWhiteSpace(pSettings.OutputFile))
                pSettings.OutputFile = pSettings.OutputFile.Replace("@id", pSettings.Id);
            if (!string.IsNullOrWhiteSpace(pSettings.LogFile))
                pSettings.LogFile = pSettings.LogFile.Replace("@id", pSettings.Id);
            return pSettings;
        }
    }
}
