/*
 * Reads the program's arguments. The first argument is a module XML file; the RIAModule root
 * supplies the start page, the driver assembly and its type name, optional WindowSettings XML and
 * a required connection element. The driver is loaded from that assembly and handed to
 * ConnectionManager together with the connection XML. Later arguments are prefix switches.
 * StartURI and CreateContext rely on PathRiaFile, AppStart, strWinSetting and InString, so Load
 * must run before either of them.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;

using talnoza.Data.DataModel;
using talnoza.Login;

using System.Diagnostics;
using System.Reflection;


namespace talnoza.RIA {
    public class CmdLine {
        public string User {get; set;}
        public string Pwd {get;set;}
        public string InFile {get;set;}
        public string OutFile {get;set;}
        public string InString {get;set;}
        public string ConnectionDefault {get;set;}
        public string AppStart {get;set;}
        /// <summary>
        /// Holds the OuterXml of the RIAModule/WindowSettings element, or an empty string when that
        /// element is absent.
        /// </summary>
        public string strWinSetting {get;set;}
        public string AssemblyName {get;set;}
        public string AssemblyClass {get;set;}
        public string FileRia {get;set;}
        /// <summary>
        /// Absolute folder of the module file; the driver assembly and the start page are resolved
        /// against it.
        /// </summary>
        public string PathRiaFile {get;set;}

        public void Load(string[] cmd){
            string s = "";
            // Only the first argument is treated as the module file; the flag is set after it
            // loads, and every later argument goes to the switch checks.
            bool doneRIA = false; 
            foreach (string s0 in cmd) { 
                s = s0.Trim();

                if ( !doneRIA ) {
                        
                        if  ( !File.Exists(s) && !File.Exists(s) ){
                            throw new Exception(string.Concat("El recurso \"", s, "\" no existe"));
                        }

                        FileRia = Path.GetFileName(s);
                        // GetFullPath makes the folder absolute even when the argument is
                        // relative, which the absolute URI in StartURI needs.
                        PathRiaFile = Path.GetDirectoryName(Path.GetFullPath(s));
                        var doc = new System.Xml.XmlDocument();
                        XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);

                        try {
                            doc.Load(s);
                                    
                            // Only the connection element is matched in this namespace, through
                            // the xcnn prefix; RIAModule and WindowSettings are matched without a
                            // namespace.
                            nsmgr.AddNamespace("xcnn","http://dev.talnoza.net/xsd/connection.xsd");
                                    
                            // An attribute that is absent becomes an empty string rather than
                            // null, so the checks below can use IsNullOrEmpty.
                            AppStart = (doc.SelectSingleNode("/RIAModule",nsmgr).Attributes["start"] != null) ? doc.SelectSingleNode("/RIAModule",nsmgr).Attributes["start"].Value : "";
                            AssemblyName = (doc.SelectSingleNode("/RIAModule",nsmgr).Attributes["assembly-driver"] != null) ? doc.SelectSingleNode("/RIAModule",nsmgr).Attributes["assembly-driver"].Value : "";
                            AssemblyClass = (doc.SelectSingleNode("/RIAModule",nsmgr).Attributes["assembly-type"] != null) ? doc.SelectSingleNode("/RIAModule",nsmgr).Attributes["assembly-type"].Value : "";
                            strWinSetting = (doc.SelectSingleNode("/RIAModule/WindowSettings",nsmgr) != null) ? doc.SelectSingleNode("/RIAModule/WindowSettings",nsmgr).OuterXml : "";
                            // s no longer needs the file path, so it is reused to hold the
                            // connection element's XML for ConnectionManager.
                            s = (doc.SelectSingleNode("/RIAModule/xcnn:connection",nsmgr) != null) ? doc.SelectSingleNode("/RIAModule/xcnn:connection",nsmgr).OuterXml : "";

                            // verificar que los valores mandatorios esten presentes
                            if ( string.IsNullOrEmpty(AssemblyName) ) {
                                throw new Exception("No ha establecido el driver a usar");
                            }
                            if ( string.IsNullOrEmpty(AssemblyClass) ) {
                                throw new Exception("No ha establecido el nombre de la clase relacionado al driver a instanciar");
                            }
                            if ( string.IsNullOrEmpty(s) ) {
                                throw new Exception("El elemento connection no está presente en el archivo xria");
                            }
                            // The driver path is first tried as given, which is relative to the
                            // current directory, and then relative to the module file's folder;
                            // for example, "driver.dll" next to the module file is found on the
                            // second try.
                            if (!File.Exists(AssemblyName)){
                                AssemblyName = Path.Combine(PathRiaFile,AssemblyName);
                                if (!File.Exists(AssemblyName)){
                                    throw new Exception(string.Concat("El componente \"", AssemblyName, "\" no existe"));
                                }
                            }
                            // Assembly.LoadFile needs an absolute path, hence GetFullPath. If
                            // AssemblyClass is not found, GetType returns null and CreateInstance
                            // throws; a type that is not an IDataAccessDriver fails the cast.
                            ConnectionManager.Initialize(
                                    (IDataAccessDriver) Activator.CreateInstance(
                                        Assembly.LoadFile(Path.GetFullPath(AssemblyName)).GetType(AssemblyClass)
                                    )
                                    , s
                                    , true
                                );

                        } catch (Exception e) {
                            throw e;
                        }
                        doneRIA = true;
                        continue;
                } 
                // Prefixes are matched case-insensitively on a lower-cased copy, while Substring
                // keeps the value's original case. For example, "-U:Admin" sets User to "Admin". A
                // repeated switch keeps its last value, and unknown arguments are ignored.
                if (s.ToLower().IndexOf("-u:",0) == 0 ) {
                    User = s.Substring(3);
                } else if (s.ToLower().IndexOf("-usuario:",0) == 0 ) {
                    User = s.Substring(9);
                } else if (s.ToLower().IndexOf("-p:",0) == 0 ) {
                    Pwd = s.Substring(3);
                } else if (s.ToLower().IndexOf("-pwd:",0) == 0 ) {
                    Pwd = s.Substring(5);
                } else if (s.ToLower().IndexOf("-password:",0) == 0 ) {
                    Pwd = s.Substring(10);
                } else if (s.ToLower().IndexOf("-infile:",0) == 0 ) {
                    InFile = s.Substring(8);
                } else if (s.ToLower().IndexOf("-outfile:",0) == 0 ) {
                    OutFile = s.Substring(9);
                } else if (s.ToLower().IndexOf("-in:",0) == 0 ) {
                    InString = s.Substring(4);
                } else if (s.ToLower().IndexOf("-dc:",0) == 0 ) {
                    ConnectionDefault = s.Substring(4);
                }
            }
        }

        public string BuildHtml(){
            string appPath = Path.GetExtension(AppStart);
            string html = "";
            appPath = Path.Combine(Path.GetDirectoryName(typeof(CmdLine).Assembly.Location),"template.htm");
            if (!File.Exists(appPath)){
                throw new Exception("No se localizo el template predeterminado, imposible continuar...");
            }
            html  = File.ReadAllText(appPath);
            appPath = Path.Combine(PathRiaFile, AppStart);
            // The start script must exist beside the module file, although the template receives
            // only its name, not its path.
            if (!File.Exists(appPath)){
                throw new Exception(String.Concat("No se localizo la aplicacion inicial: \"", AppStart, "\", imposible continuar..."));
            }
            html = html.Replace("@js_program",AppStart);
            appPath = Path.Combine(PathRiaFile,AppStart + ".htm");
            if (File.Exists(appPath)){
                File.Delete(appPath);
            }
            File.WriteAllText(appPath,html);
            return appPath;
        }
        
        /// <summary>
        /// The extension is compared in lower case, so "App.HTM" is accepted. A ".js" start
        /// regenerates the wrapper page on every read. PathRiaFile is absolute, so the combined
        /// path is a valid absolute Uri, and a file path comes back as a file: URI.
        /// </summary>
        public string StartURI {
            get {
                string ext = Path.GetExtension(AppStart);
                switch (ext.ToLower()){
                    case ".js":
                        ext = BuildHtml();
                        break;
                    case ".html":
                    case ".htm":
                        ext = Path.Combine(PathRiaFile, AppStart);
                        break;
                    default:
                        throw new Exception(String.Concat("No se soporta la la ejecucion de aplicaciones con extención \"", ext, "\""));
                } 

                return new Uri(ext, UriKind.Absolute).AbsoluteUri;
            }
        }
        /// <summary>
        /// Load also initializes ConnectionManager, so this overload runs that as a side effect
        /// before building the context.
        /// </summary>
        public AppContext CreateContext(string[] args)
            {
            Load(args);
            return CreateContext();
        }
        public AppContext CreateContext (){

            if (!string.IsNullOrEmpty(strWinSetting)){
                WindowSettings ws = talnoza.RIA.WindowSettings.Deserialize(strWinSetting.ToString());
            }

            // When window settings XML was found, it goes to the AppContext constructor, which
            // deserializes it; otherwise the context keeps the defaults from WindowSettings.
            if (!string.IsNullOrEmpty(strWinSetting)){
                return new AppContext(InString, strWinSetting);
            }
            return new AppContext(InString); 
        }
    }
}
