using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace talnoza.Connections.Adapters
{
    /// <summary>
    /// One entry of the adapter register. XmlSerializer writes a List&lt;AdapterInf&gt; of these,
    /// so the public get/set properties and the implicit parameterless constructor are required.
    /// </summary>
    [Serializable]
    public class AdapterInf
    {
        public string File { get; set; }
        public string Version { get; set; }
        public string Title { get; set; }
        public string EngineType { get; set; }
        public override string ToString()
        {
            return Path.GetFileName(File) + " (" + Version + ") [" + EngineType + "] " + "->" + File;
        }
    }

    /// <summary>
    /// Administra la carga e instanciación de los emsamblados adaptadores para el motor de datos indicado
    /// </summary>
    public static class AdaptersManager
    {
        /// <summary>
        /// Obtiene la ruta al repositorio de ensamblados.
        /// </summary>
        public static string AssemblyDirectory
        {
            get
            {
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        /// <summary>
        /// Obtiene el registro de directorio de adaptadores
        /// </summary>
        public static string FileAssembliesRegister
        {
            get
            {
                string file = Path.Combine(AssemblyDirectory, ProcArc.AdaptersRepository);
                //Si el archivo no existe en el directorio del ensamblado, buscarlo en el directorio de datos comunes.
                if (!File.Exists(file))
                {
                    // Fallback to the same file name under common application data. This path is
                    // returned even when the file is not there either, so callers check
                    // File.Exists themselves.
                    file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talnoza\\machine\\" + ProcArc.AdaptersRepository);
                }
                return file;
            }
        }
        /// <summary>
        /// Retorna la información del adaptador (ensamblado) para el motor de datos indicado, si no hay retorna null;
        /// </summary>
        /// <param name="EngineType"></param>
        /// <returns></returns>
        public static AdapterInf AdapterFor(string EngineType)
        {
            // Returns the highest Version among entries whose EngineType matches exactly
            // (case-sensitive). Only result 2 replaces the current pick, so on equal versions the
            // earlier entry in the register wins. Returns null when nothing matches.
            List<AdapterInf> Adapters = (List<AdapterInf>)AdaptersManager.Adapters() ;
            AdapterInf ret = null; 
            foreach(AdapterInf adp in Adapters)
            {
                if (adp.EngineType==EngineType)
                {
                    if (ret == null)
                    {
                        ret = adp;
                    }
                    else
                    {
                        int v = Major(ret.Version, adp.Version);
                        switch(v)
                        {
                            case 2:ret = adp;break;
                        }
                    }  
                }   
            }
            return ret;
        }
        /// <summary>
        /// Retorna 0 si las versiones son iguales, 1 si ver1 es mayor que ver2 o 2 si ver2 es mayor que ver1
        /// </summary>
        /// <param name="ver1"></param>
        /// <param name="ver2"></param>
        /// <returns></returns>
        private static int Major(string ver1,string ver2)
        {
            int[] ver1parsed = parseV(ver1);
            int[] ver2parsed = parseV(ver2);

            // Compares from the most significant component down. The first difference decides.
            if (ver1parsed[0] > ver2parsed[0]) return 1;
            if (ver1parsed[0] < ver2parsed[0]) return 2;
            if (ver1parsed[1] > ver2parsed[1]) return 1;
            if (ver1parsed[1] < ver2parsed[1]) return 2;
            if (ver1parsed[2] > ver2parsed[2]) return 1;
            if (ver1parsed[2] < ver2parsed[2]) return 2;
            if (ver1parsed[3] > ver2parsed[3]) return 1;
            if (ver1parsed[3] < ver2parsed[3]) return 2;
            return 0;
        }
        /// <summary>
        /// Always returns exactly 4 ints. Missing or non-numeric parts stay 0 and parts after the
        /// fourth are ignored. For example, "1.2" gives {1,2,0,0} and "1.x.3" gives {1,0,3,0}. ver
        /// must not be null.
        /// </summary>
        private static int[] parseV(string ver)
        {
            string[] sparts = ver.Split('.');
            int[]ret = new int[4];
            if (sparts == null) return ret;
            if (sparts.Length > 0) int.TryParse(sparts[0], out ret[0]);
            if (sparts.Length > 1) int.TryParse(sparts[1], out ret[1]);
            if (sparts.Length > 2) int.TryParse(sparts[2], out ret[2]);
            if (sparts.Length > 3) int.TryParse(sparts[3], out ret[3]);
            return ret;
        }
        /// <summary>
        /// Retorna la información del adaptador indicado o null si el archivo no exite.
        /// </summary>
        /// <param name="AssemblyFile"></param>
        /// <returns></returns>
        public static AdapterInf AdapterInfo(string AssemblyFile)
        {
            // Getting EngineType loads the assembly and instantiates its Engine type, so this runs
            // adapter code.
            if (!File.Exists(AssemblyFile)) return null ;

            AdapterInf inf = new AdapterInf();
            FileVersionInfo fv = FileVersionInfo.GetVersionInfo(AssemblyFile);
            inf.File = AssemblyFile;
            inf.Title = fv.FileDescription;
            inf.EngineType = EngineOfAssembly(AssemblyFile);
            inf.Version = fv.FileVersion;
            // A file with no Engine type, or whose Engine reports an empty Name, is not treated as
            // an adapter.
            if (string.IsNullOrEmpty(inf.EngineType)) return null;
            return inf;
        }

        private static string EngineOfAssembly(string file)
        {
            object[] args = new object[1] { string.Empty };
            // Activator needs a public constructor taking a single string, so every adapter's
            // Engine type must declare one.
            object engine = GetInstance(file, "talnoza.Data.DataAccess.Engine", args);
            if (engine != null) return ((talnoza.Data.DataAccess.Engine)engine).Name;
            return string.Empty;
        }

        /// <summary>
        /// Agrega al directorio del repositorio un ensamblado adaptador
        /// </summary>
        /// <param name="AssemblyFile"></param>
        public static void RegisterAdapter(string AssemblyFile)
        {
            // There is no duplicate check, so registering the same file twice adds a second entry.
            // The whole register file is rewritten.
            List<AdapterInf> Adapters = (List<AdapterInf>)AdaptersManager.Adapters();
            AdapterInf inf = AdapterInfo(AssemblyFile);
            if (inf == null) throw new Exception("No se puede obtener información del ensamblado, no implementa las interfaces o no desciende de las clases base esperadas.");
            Adapters.Add(inf);
            if (!Save(Adapters)) throw new Exception("Error al actualizar el archivo de directorio de adaptadores");
        }
        /// <summary>
        /// Quita del directorio de ensamblados del repositorio el ensamblado indicado.
        /// </summary>
        /// <param name="AssemblyFile"></param>
        public static void UnRegisterAdapter(string AssemblyFile)
        {
            List<AdapterInf> Adapters = (List<AdapterInf>)AdaptersManager.Adapters();
            int i = 0; bool found = false;
            foreach (AdapterInf adp in Adapters)
            {
                // Paths match case-insensitively but otherwise literally, with no normalization.
                // Only the first match is removed.
                if (adp.File.ToLower()==AssemblyFile.ToLower())
                {
                    found = true;
                    break;
                }
                i++;
            }
            if (!found) throw new Exception("No se encontró el ensamblado en el registro");
            Adapters.RemoveAt(i);
            if (!Save(Adapters)) throw new Exception("Error al actualizar el archivo de directorio de adaptadores");
        }
        /// <summary>
        /// Recupera la lista de motores de datos disponibles
        /// </summary>
        /// <returns></returns>
        public static IList<string> Engines()
        {
            List<string> ret = new List<string>();
            // Distinct engine names in first-seen register order. Comparison is case-sensitive.
            foreach (AdapterInf adp in Adapters())
            {
                if (!ret.Contains(adp.EngineType))
                {
                    ret.Add(adp.EngineType);
                }
            }
            return ret;
        }
        /// <summary>
        /// Recupera la lista de adaptadores disponibles
        /// </summary>
        /// <returns></returns>
        public static IList<AdapterInf> Adapters()
        {
            List<AdapterInf> Adapters = new List<AdapterInf>();
            // A missing register yields an empty list, never null. Malformed XML throws from
            // Deserialize. The file has a .bin name but holds XML text.
            if (File.Exists(FileAssembliesRegister))
            {
                XmlSerializer xS = new XmlSerializer(typeof(List<AdapterInf>));
                Stream st = GenerateStreamFromString(File.ReadAllText(FileAssembliesRegister));
                Adapters = (List<AdapterInf>)xS.Deserialize(st);
                st.Close();
            }  
            return Adapters;
        }
        /// <summary>
        /// The StreamWriter is left open on purpose, because disposing it would also close the
        /// MemoryStream. The position is reset to 0 so the reader starts at the beginning.
        /// </summary>
        private static Stream GenerateStreamFromString(string s)
        {
            MemoryStream ms = new MemoryStream();
            StreamWriter writer = new StreamWriter(ms);
            writer.Write(s);
            writer.Flush();
            ms.Position = 0;
            return ms;
        }
        private static bool Save(List<AdapterInf> lst)
        {
            try
            {
                // The folder is created under common application data, but the write goes to
                // FileAssembliesRegister, which is the assembly directory whenever the register
                // exists there.
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talnoza\\machine\\");
                if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(List<AdapterInf>));
                TextWriter writer = new StreamWriter(FileAssembliesRegister);
                xmlSerializer.Serialize(writer, lst);
                writer.Close();
            }
            catch (Exception)
            {
                // Any failure becomes false. Callers turn this into their own generic exception.
                return false;
            }
            return true;
        }
        /// <summary>
        /// Obtiene el objeto que implementa la interfaz indicada del adaptador correspondiente al motor de datos seleccionado segun los parámetros dados.
        /// </summary>
        /// <param name="EngineType"></param>
        /// <param name="InterfaceName"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static Object ImplementationOf(string EngineType, string InterfaceName, object[] args)
        {
            AdapterInf Adapter = AdapterFor(EngineType);
            if (Adapter ==null) return null;
            // If the registered path is gone, a file with the same name in this assembly's
            // directory is used instead. Only the in-memory entry changes; the register is not
            // rewritten.
            if (!File.Exists(Adapter.File))
            {
                string local = Path.Combine(AssemblyDirectory, Path.GetFileName(Adapter.File));
                if (File.Exists(local))
                {
                    Adapter.File = local;
                }
            }
            return GetInstance(Adapter.File, InterfaceName, args);
        }
        private static Object GetInstance(string file, string InterfaceOrClassBase, object[] args)
        {
            // The first matching type in GetTypes order is instantiated. args must match one of
            // its public constructors.
            Assembly ass = Assembly.LoadFrom(file);
            List<string> Types = TypesImplement(ass, InterfaceOrClassBase);
            if (Types.Count > 0)
            {
                return Activator.CreateInstance(ass.GetType(Types[0]), args);
            }
            return null;
        }
        /// <summary>
        /// Recupera lo nombres de las clases que desciendes o implementan la interfaz o clase base indicada.
        /// </summary>
        /// <param name="Ass"></param>
        /// <param name="InterfaceOrClassBase"></param>
        /// <returns></returns>
        private static List<string> TypesImplement(Assembly Ass, string InterfaceOrClassBase)
        {
            // Matches only the direct base class, not ancestors further up, or any implemented
            // interface, both compared by FullName.
            List<string> Types = new List<string>();
            try
            {
                Type[] Clases = Ass.GetTypes();
                if (Clases != null)
                {
                    foreach (Type Clase in Clases)
                    {
                        if (Clase.BaseType != null)
                        {
                            if (Clase.BaseType.FullName == InterfaceOrClassBase)
                            {
                                Types.Add(Clase.FullName);
                            }
                        }
                        Type[] interfaces = Clase.GetInterfaces();
                        if (interfaces != null)
                        {
                            foreach (Type i in interfaces)
                            {
                                if (i.FullName == InterfaceOrClassBase)
                                {
                                    Types.Add(Clase.FullName);
                                }
                            }
                        }
                    }
                }
                return Types;
            }
            catch (System.Reflection.ReflectionTypeLoadException exc)
            {
                // All loader failures are joined into one message, one line per failure.
                string smsg = "";
                foreach (Exception loaderException in exc.LoaderExceptions)
                {
                    smsg += loaderException.Message + "\r\n";
                }
                throw new Exception(smsg);
            }
            catch (Exception exc)
            {
                throw exc;
            }
        }
        /// <summary>
        /// Convierte un texto en una cadena encriptada en base 64
        /// </summary>
        /// <param name="txtData"></param>
        /// <returns></returns>
        public static string EncryptBase64(string txtData)
        {
            string psswd = "PLACEHOLDER_PASSWORD";
            byte[] dataBytes = System.Text.Encoding.Unicode.GetBytes(txtData); // convert the input text to an array of bytes  
            using (Aes encryptor = Aes.Create())
            {
                // Key and IV come from the same derive-bytes stream in sequence. Encrypt and
                // decrypt must therefore request 32 then 16 bytes in the same order. Text is
                // UTF-16 (Encoding.Unicode) in both methods.
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(psswd, System.Text.Encoding.ASCII.GetBytes("PLACEHOLDER_SALT"));
                encryptor.Key = pdb.GetBytes(32); // set the key bytes, 32 for AES256  
                encryptor.IV = pdb.GetBytes(16); // set the vector bytes, 128 bits block size  
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(dataBytes, 0, dataBytes.Length);
                        cs.Close();
                    }
                    txtData = Convert.ToBase64String(ms.ToArray()); // convert array of bytes to a base64 representation  
                }
            }
            return txtData;
        }

        /// <summary>
        /// Convierte una cadena codificada en base 64 en un texto simple.
        /// </summary>
        /// <param name="DataEncript"></param>
        /// <returns></returns>
        public static string DecryptBase64(string DataEncript)
        {
            //Si la cadena contiene "Engine" se considera texto sin encriptar y se retorna tal cual (sin espacios al inicio y al final).
            if (DataEncript.Contains("Engine")) return DataEncript.Trim(); ;
            
            string psswd = "PLACEHOLDER_PASSWORD";
            byte[] dataBytes = System.Convert.FromBase64String(DataEncript); // convert the input text from base64 to bytes
            using (Aes encryptor = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(psswd, System.Text.Encoding.ASCII.GetBytes("PLACEHOLDER_SALT"));
                encryptor.Key = pdb.GetBytes(32); // set the key bytes, 32 for AES256
                encryptor.IV = pdb.GetBytes(16); // set the vector bytes, 128 bits block size
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(dataBytes, 0, dataBytes.Length);
                        cs.Close();
                    }
                    DataEncript = System.Text.Encoding.Unicode.GetString(ms.ToArray()); // convert the resulting array of bytes to string
                }
            }
            return DataEncript;
        }
    }

    /// <summary>
    /// File name of the adapter register. It is looked up first in the assembly directory, then
    /// under common application data.
    /// </summary>
    public static class ProcArc
    {
        public static string AdaptersRepository
        {
            get { return "talnoza.adapters.bin"; }
        }
    }
}
