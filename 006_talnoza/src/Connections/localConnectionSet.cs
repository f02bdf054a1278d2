/*
 * Keeps a repository of applications and their named database connections in an XML file. The file
 * is loaded with XmlSerializer into a Repository object, changed in memory and written back after
 * each change. An MD5 hash taken at every load or save lets Save refuse to overwrite a file that
 * was changed on disk in the meantime. SQL dictionary files are copied next to the repository
 * under GUID names, and only those names are stored. Connections are addressed as
 * "connection@application", or as "application" alone for its default, and NewEngine and NewAccess
 * turn one into adapter objects through AdaptersManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using talnoza.Connections.Adapters;
using System.Security.Cryptography;
using talnoza.Data.DataAccess;

namespace talnoza.Connections
{
    /// <summary>
    /// Either Load or New must run before the other members, which otherwise report code 7 or fail
    /// on the null repository. Most failures both set lastError/lastErrorCode and throw an
    /// Exception with the same text; Load and the private Save overloads only return false.
    /// </summary>
    public class localConnectionSet:IConnectionSet
        {
        /// <summary>
        /// Path of the XML repository. Its directory also holds the imported dictionary copies that
        /// DictionaryFile and ImportDic resolve against.
        /// </summary>
        private string RepoFile;
        #region Error information
        /// <summary>
        /// Text and code of the last failure. Each public operation resets them first through
        /// ClearError, so they describe only the most recent call.
        /// </summary>
        private string _lastError;
        private int _lastErrorCode;
        public string lastError
        {
            get { return _lastError; }
        }
        public int lastErrorCode
        {
            get { return _lastErrorCode; }
        }
        #endregion Error information

        /// <summary>
        /// In-memory repository: null until Load succeeds or New creates an empty one.
        /// </summary>
        private Repository Repo;
        /// <summary>
        /// Lowercase hex MD5 of the file as last read or written. Save compares it with the current
        /// hash on disk to detect outside changes.
        /// </summary>
        private string fileMD5="";

        /// <summary>
        /// Messages for codes 1 to 15, looked up as Errors_Table[code - 1] by setError(int). Code
        /// 100 is used for free-text errors instead.
        /// </summary>
        private string[] Errors_Table =
            {"El archivo de repositorio de conexiones no existe",
            "Archivo vacío o de formato no válido",
            "La firma actual del archivo no coincide con la de la última lectura",
            "La aplicación ya está registrada en el repositorio",
            "No se pudo importar el diccionario de consultas predeterminado de la aplicación",
            "Error al agregar la aplicación a la colección",
            "No se ha inicializado el conjunto de conexiones",
            "El nombre de la aplicación no se encuentra en el repositorio",
            "Ocurrió un error al agregar la nueva conexión, puede que ya exista alguna con el mismo nombre",
            "No se pudo importar el diccionario de consultas específico de esta conexión",
            "No existe el nombre de esta conexión",
            "No se pudo obtener una referencia a la conexión especificada",
            "Debe indicarse un nombre de conexión explícitamente",
            "No se pudo obtener una referencia a la conexión especificada o el nombre no existe en el repositorio",
            "No hay un adaptador de acceso a datos para el motor solicitado"};

        /// <summary>
        /// Inicializa el objeto de control.
        /// </summary>
        public localConnectionSet()
            {
            Repo = null;
            ClearError();
            }

        /// <summary>
        /// Inicializa el objeto con la ruta del
        /// archivo de repositorio
        /// </summary>
        /// <param name="file">Ruta del archivo de repositorio</param>
        public localConnectionSet(string file)
            {
            Repo = null;
            ClearError();
            // The result of Load is not returned from a constructor, so callers must check
            // lastError or lastErrorCode to know whether the file was read.
            Load(file);
            }

        /// <summary>
        /// Crear un nuevo repositorio en la dirección especificada
        /// </summary>
        /// <param name="file"></param>
        public void New(string file)
            {
            // Nothing is written here; the file is created by the first operation that calls Save.
            Repo = new Repository();
            RepoFile = file;
            }

        private bool Save()
            {
            // If the file exists but its hash differs from the one recorded at the last load or
            // save, code 3 is set and nothing is written. This keeps changes made by another
            // writer from being overwritten. A missing file skips the check and is simply created.
            if (File.Exists(RepoFile) && (FileHash(RepoFile) != fileMD5))
                {
                setError(3, false);
                return false;
                }
            else
                if (Save(RepoFile))
                    fileMD5 = FileHash(RepoFile);
                else
                    return false;
            // The hash is refreshed after each successful write, so consecutive saves from this
            // instance pass the check.
            return true;
            }

        /// <summary>
        /// Serializes Repo to the given path and returns false with a code 100 message on any
        /// exception, without throwing.
        /// </summary>
        private bool Save(String file)
            {
            try
                {
                #region Siempre verificamos si el directorio existe porque el objeto Repo
                // va a contener referencias a archivos en ese directorio

                string DirectorioRepo = Path.GetDirectoryName(file);

                // A bare file name has an empty directory part and is written to the current
                // directory without creating anything.
                if (!String.IsNullOrWhiteSpace(DirectorioRepo))
                    if (!Directory.Exists(DirectorioRepo))
                        Directory.CreateDirectory(DirectorioRepo);
                #endregion Siempre verificamos si el directorio existe porque el objeto Repo

                XmlSerializer ser = new XmlSerializer(typeof(Repository));
                // The old file is deleted first because the stream is opened with
                // FileMode.CreateNew, which fails if the file exists.
                if (File.Exists(file))
                    File.Delete(file);
                /* --- Error al guardar si el archivo existe previamente ---- */
                TextWriter writer = new StreamWriter(new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None));
                ser.Serialize(writer, Repo);
                writer.Close();
                }
            catch (Exception ex)
                {
                setError(ex.Message);
                return false;
                }

            return true;
            }

        /// <summary>
        /// Intenta cargar el archivo de Xml que debe contener
        /// las firmas de la DMA
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        public bool Load(string file)
            {
            // All state is cleared before reading, so a failed Load leaves Repo and RepoFile null
            // and the later operations report code 7.
            ClearError();
            Repo = null;
            RepoFile = null;
            if (!File.Exists(file))
                {
                setError(1);
                return false;
                }
            try
                {
                XmlSerializer ser = new XmlSerializer(typeof(Repository));
                // The whole file is read into memory and deserialized from a MemoryStream rather
                // than from an open file stream.
                Stream s = GenerateStreamFromString(File.ReadAllText(file));
                Repo = (Repository)ser.Deserialize(s);
                s.Close();
                RepoFile = file;
                // The hash is taken only after deserialization succeeds, becoming the baseline for
                // the next Save.
                fileMD5 = FileHash(file);
                }
            catch (Exception ex)
                {
                setError(ex.Message);
                return false;
                }
            // Deserialization that yields no object is treated as an empty or invalid file (code
            // 2).
            if (Repo == null)
                {
                setError(2);
                return false;
                }

            return true;
            }

        /// <summary>
        /// Writes the text with StreamWriter's default UTF-8 encoding into a MemoryStream. The
        /// stream is rewound to position 0 so the reader starts at the beginning. The writer is not
        /// disposed, because closing it would close the stream.
        /// </summary>
        private Stream GenerateStreamFromString(string s)
            {
            var stream = new MemoryStream();
            var writer = new StreamWriter(stream);
            writer.Write(s);
            writer.Flush();
            stream.Position = 0;
            return stream;
            }

        private void setError(string description, bool raiseException = false)
            {
            _lastError = description;
            // Free-text errors, usually exception messages, always carry code 100, outside the 1
            // to 15 range of the table.
            _lastErrorCode = 100;  // Codigo de error generico
            if (raiseException)
                throw new Exception(description);
            }

        private void setError(int code, bool raiseException = false)
            {
            // Codes outside 1 to 15 would index past the table and throw IndexOutOfRangeException
            // instead of the intended error.
            _lastError = Errors_Table[code - 1];
            _lastErrorCode = code;
            if (raiseException)
                throw new Exception(Errors_Table[code - 1]);
            }

        /// <summary>
        /// Rethrows the message already stored, used after Save returns false, since Save set the
        /// error itself.
        /// </summary>
        private void setError()
            { throw new Exception(_lastError); }

        private void ClearError()
            {
            _lastErrorCode = 0;
            _lastError = "";
            }

        private string FileHash(string filename)
            {
            using (var md5 = MD5.Create())
                {
                using (var stream = File.OpenRead(filename))
                    {
                    // BitConverter gives "AB-CD-…"; removing hyphens and lowering case yields a
                    // 32-character hex string comparable with fileMD5.
                    return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                    }
                }
            }

        /// <summary>
        /// Agrega una aplicación con un nombre arbitrario al conjunto de parámetros de conexiones.
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación.</param>
        /// <param name="SQLDictionaries">Colección de diccionarios SQL por engine para esta aplicación.</param>
        public void AddApplication(string AppName, Dictionary<string, string> SQLDictionaries)
            {
            ClearError();
            // Only RepoFile is checked, not Repo. After New or a successful Load both are set.
            if (string.IsNullOrEmpty(RepoFile))
                setError(3, true);

            // An existing name raises code 4 before any dictionary is copied, so duplicates leave
            // no files behind.
            if (Repo.Exist(AppName))
                setError(4, true);

            AppItem App = new AppItem();
            App.Name = AppName;
            // Each entry maps an engine type to a source dictionary path. A missing source or
            // failed copy stores an empty name for that engine rather than raising an error.
            if (SQLDictionaries != null)
                foreach (var Dictionary in SQLDictionaries)
                    App.SetDictionary(Dictionary.Key, ImportDic(Dictionary.Value));

            // Nothing reaches disk until this point; if the add fails, the imported dictionary
            // copies remain in the directory.
            if (!Repo.Add(App))
                setError(6, true);

            if (!Save())
                setError();
            }

        /// <summary>
        /// Resolves a stored dictionary name against the repository directory. It returns the full
        /// path only when that file exists, and an empty string otherwise.
        /// </summary>
        string DictionaryFile(string guidfile)
            {
            string DictionaryFileName = Path.Combine(Path.GetDirectoryName(RepoFile), guidfile);
            if (File.Exists(DictionaryFileName))
                return DictionaryFileName;
            return string.Empty;
            }

        /// <summary>
        /// Copies a dictionary into the repository directory under a fresh name and returns only
        /// that name, not the full path. It returns an empty string if the source does not exist or
        /// the copy throws.
        /// </summary>
        private string ImportDic(string file)
            {
            if (!File.Exists(file))
                return string.Empty;

            string PathToDictionaryRepo = Path.GetDirectoryName(RepoFile);
            // Guid "N" format is 32 hex digits without hyphens, for example "3f2a…9c.sqldic", so
            // each import gets a distinct file.
            string filename = Guid.NewGuid().ToString("N") + ".sqldic";
            // Stays relative when the repository path has no directory part, so the copy lands in
            // the current directory.
            string FullPathDestination = filename;
            
            if (!String.IsNullOrWhiteSpace(PathToDictionaryRepo))
                FullPathDestination = Path.Combine(PathToDictionaryRepo, FullPathDestination);

            try
                {
                #region Siempre verificamos si el directorio existe porque el objeto Repo
                // va a contener referencias a archivos en ese directorio

                if (!String.IsNullOrWhiteSpace(PathToDictionaryRepo))
                    if (!Directory.Exists(PathToDictionaryRepo))
                        Directory.CreateDirectory(PathToDictionaryRepo);
                #endregion Siempre verificamos si el directorio existe porque el objeto Repo

                // File.Copy without overwrite throws if the destination exists, which is caught
                // and reported as an empty name.
                File.Copy(file, FullPathDestination);
                }
            catch (Exception)
                {
                return string.Empty;
                }
            return filename;
            }

        public void DelApplication(string AppName)
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            // The dictionary files referenced by the removed application are not deleted here.
            if (!Repo.Remove(AppName))
                setError(8, true);

            if (!Save())
                setError();
            }

        /// <summary>
        /// XmlSettings is stored through CnnItem.SetXmlSettings. NewEngine later decrypts
        /// GetXmlSettings with AdaptersManager.DecryptBase64, so the stored form must be what that
        /// call accepts.
        /// </summary>
        public void AddConnection(string AppName, string CnnName, bool Default, string EngineType, string XmlSettings, string ConnectionSQLDictionaryFile)
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            CnnItem Cnn = new CnnItem();
            AppItem App = Repo.Get(AppName);
            if (App == null)
                setError(8, true);

            Cnn.Default = Default;
            Cnn.Name = CnnName;
            Cnn.EngineType = EngineType;
            Cnn.SetXmlSettings(XmlSettings);
            // The connection is added before its dictionary is imported. If the import then fails
            // (code 10), the exception is thrown before Save runs, but the connection stays in the
            // in-memory repository.
            if (!App.Add(Cnn))
                setError(9, true);

            if (!string.IsNullOrEmpty(ConnectionSQLDictionaryFile))
                {
                Cnn.SQLDic = ImportDic(ConnectionSQLDictionaryFile);
                if (string.IsNullOrEmpty(Cnn.SQLDic))
                    setError(10, true);
                }

            if (!Save())
                setError();
            }

        /// <summary>
        /// Finds the connection by a case-insensitive name match and replaces only its settings.
        /// </summary>
        public void UpdateConnection(string AppName, string CnnName, string XmlSettings)
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App == null)
                setError(8, true);

            bool ok = false;
            foreach (CnnItem Cnn in App.Connections)
                {
                if (Cnn.Name.ToLower() == CnnName.ToLower())
                    {
                    Cnn.SetXmlSettings(XmlSettings);
                    ok = true;
                    break;
                    }
                }
            // A missing connection sets a code 100 error without throwing, and execution continues
            // into Save.
            if(!ok)
                setError($"No se encontró la conexión {CnnName} en {AppName}");

            if (!Save())
                setError();
            }

        private String CnnName(String cnnQName)
            {
            if (String.IsNullOrEmpty(cnnQName))
                return String.Empty;

            if (cnnQName.IndexOf('@') <= 0)
                return String.Empty;

            return cnnQName.Split('@')[0];
            }

        /// <summary>
        /// Extracts the part after the first '@'. For example, "prod@Sales" gives "Sales", and
        /// "Sales" with no '@' is returned whole. For "a@b@c", Split yields "b", ignoring the rest.
        /// </summary>
        private String AppName(String cnnQName)
            {
            if (String.IsNullOrEmpty(cnnQName))
                return String.Empty;

            if (cnnQName.IndexOf('@')<0)
                return cnnQName;

            return cnnQName.Split('@')[1];
            }

        /// <summary>
        /// Removing a connection requires an explicit name; "application" alone raises code 13. A
        /// missing name records code 11 without throwing, then Remove's failure raises code 12.
        /// </summary>
        public void DelConnection(string cnnQName)
            {
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App == null)
                setError(8, true);

            if (!String.IsNullOrEmpty(CnnName))
                {
                if (!App.Exist(CnnName))
                    setError(11);

                if (!App.Remove(CnnName))
                    setError(12, true);

                if (!Save())
                    {
                    setError();
                    return;
                    }
                }
            else
                setError(13, true);
            }

        public void SetAsDefault(string cnnQName)
            {
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App == null)
                setError(8, true);

            if (!String.IsNullOrEmpty(CnnName))
                {
                if (!App.Exist(CnnName))
                    setError(11, true);

                // The flag is cleared on every connection before the named one is set, so that
                // after the loop only the connection returned by App.Get is marked as default.
                foreach (CnnItem Cnn in App.Connections)
                    Cnn.Default = false;

                App.Get(CnnName).Default = true;
                if (!Save())
                    {
                    setError();
                    return;
                    }
                }
            else
                setError(13, true);
            }

        /// <summary>
        /// Returns an empty list when the repository has no applications collection.
        /// </summary>
        public IList<string> Applications()
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            List<String> names = new List<string>();
            if (Repo.Applications != null)
                foreach (AppItem app in Repo.Applications)
                    names.Add(app.Name);
            return names;
            }

        public IList<string> Connections(string AppName)
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App == null)
                setError(8, true);
            List<String> names = new List<string>();
            if (App.Connections != null)
                foreach (CnnItem cnn in App.Connections)
                    names.Add(cnn.Name);
            return names;
            }

        public IList<string> EngineTypes()
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            // HashSet keeps each engine type once, however many connections use it; the list order
            // is not defined.
            HashSet<String> Tipos = new HashSet<string>();
            foreach (AppItem App in Repo.Applications)
                if (App.Connections != null)
                    foreach (CnnItem Cnn in App.Connections)
                        if (!Tipos.Contains(Cnn.EngineType))
                            Tipos.Add(Cnn.EngineType);
            return Tipos.ToList();
            }

        public string GetDefaultConnectionName(string AppName)
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App == null)
                setError(8, true);

            // An application with no default connection yields an empty string rather than an
            // error.
            CnnItem Cnn = App.Default();
            if (Cnn == null)
                return string.Empty;

            return Cnn.Name;
            }

        /// <summary>
        /// Unlike the other lookups, an unknown application returns false instead of raising code
        /// 8. With no connection part, it reports whether the application has a default.
        /// </summary>
        public bool Exist(string cnnQName)
            {
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App == null)
                return false;

            if(!String.IsNullOrEmpty(CnnName))
                return App.Exist(CnnName);

            return App.Default()!=null;
            }

        /// <summary>
        /// Builds the adapter Engine for one connection. The connection is chosen by name, or the
        /// application's default when no name is given.
        /// </summary>
        public Engine NewEngine(string cnnQName)
            {
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            CnnItem Cnn = null;
            if (App == null)
                setError(8, true);

            if (!String.IsNullOrEmpty(CnnName))
                Cnn = App.Get(CnnName);
            else
                Cnn = App.Default();

            if (Cnn == null)
                setError(14, true);
            // A connection-specific dictionary takes precedence over the application's dictionary
            // for that engine type. Either name is resolved to a full path, or to an empty string
            // if the file is missing, and passed as the single constructor argument.
            Object[] args;
            if (!string.IsNullOrEmpty(Cnn.SQLDic))
                args = new object[] { DictionaryFile(Cnn.SQLDic) };
            else
                args = new object[] { DictionaryFile(App.GetDictionary(Cnn.EngineType)) };

            // The adapter is chosen by the connection's EngineType and must implement the named
            // base type. If nothing is found, code 15 is raised.
            Engine Eng = (Engine)AdaptersManager.ImplementationOf(
                Cnn.EngineType, "talnoza.Data.DataAccess.Engine", args);
            if (Eng == null)
                setError(15, true);

            // Settings are kept encoded in the repository and decoded only when the engine is
            // configured.
            string xmlSettings = AdaptersManager.DecryptBase64(Cnn.GetXmlSettings());

            Eng.SetProperties(xmlSettings);
            return Eng;
            }

        /// <summary>
        /// Shortcut that returns an Access already connected.
        /// </summary>
        public Access NewAccess(string cnnQName)
            {
            return NewAccess(cnnQName,false);
            }

        public Access NewAccess(string cnnQName, bool Closed)
            {
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            CnnItem Cnn = null;
            if (App == null)
                setError(8, true);

            if (!String.IsNullOrEmpty(CnnName))
                Cnn = App.Get(CnnName);
            else
                Cnn = App.Default();

            if (Cnn == null)
                setError(14, true);
            Object[] args;
            if (!string.IsNullOrEmpty(Cnn.SQLDic))
                args = new object[] { DictionaryFile(Cnn.SQLDic) };
            else
                args = new object[] { DictionaryFile(App.GetDictionary(Cnn.EngineType)) };

            Engine Eng = (Engine)AdaptersManager.ImplementationOf(
                Cnn.EngineType, "talnoza.Data.DataAccess.Engine", args);
            // The Access is created with no constructor arguments, for the same engine type as the
            // Engine.
            Access Accs = (Access)AdaptersManager.ImplementationOf(
                Cnn.EngineType, "talnoza.Data.DataAccess.Access",null);
            if (Eng == null)
                setError(15, true);
            if (Accs == null)
                setError(15, true);

            string xmlSettings = AdaptersManager.DecryptBase64(Cnn.GetXmlSettings());

            Eng.SetProperties(xmlSettings);
            // With Closed set to true, the caller gets a configured but unconnected Access and
            // must call connect with an Engine itself.
            if (!Closed)
                Accs.connect(Eng);
            return Accs;
            }

        /// <summary>
        /// Copies SQLDicFile into the repository directory and stores its new name for that engine
        /// type. A failed import stores an empty name without raising an error.
        /// </summary>
        public void SetDictionary(string AppName, string EngineType, string SQLDicFile)
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App != null)
                {
                App.SetDictionary(EngineType, ImportDic(SQLDicFile));
                if (!Save())
                    setError();
                }
            else
                setError(8, true);
            }

        /// <summary>
        /// Maps each engine type to the full path of its dictionary copy, or to an empty string
        /// when the file no longer exists. An application without dictionaries returns an empty
        /// map, and an unknown one raises code 8.
        /// </summary>
        public Dictionary<string, string> DictionariesOf(string AppName)
            {
            ClearError();
            if (Repo == null)
                setError(7, true);

            AppItem App = Repo.Get(AppName);
            if (App != null)
                {
                var Res = new Dictionary<string, string>();
                if (App.SQLDictionaries == null)
                    return Res;
                    // Dictionary.Add throws if two entries share an engine type.
                    foreach (var item in App.SQLDictionaries)
                        Res.Add(item.EngineType, DictionaryFile(item.File));
                return Res;
                }
            else
                setError(8, true);
            return null;
            }
        }
    }
