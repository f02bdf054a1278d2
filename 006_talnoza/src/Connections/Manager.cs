using System;
using System.IO;
using talnoza.Connections.WinForms;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel.AccessDriver;
using System.Windows.Forms;

namespace talnoza.Connections
{
    /// <summary>
    /// Provee un conjunto de funciones que permiten administrar conexiones de forma  centralizada.
    /// </summary>
    public static class Manager
    {
        /// <summary>
        /// Both sets are built lazily; Storage returns one of them depending on TypeConnection.
        /// </summary>
        static IConnectionSet local;
        static IConnectionSet database;
       
        /// <summary>
        /// Obtiene o establece el tipo de persistencia que se utilizará al iniciar el proceso de almacenamiento de datos.
        /// </summary>
        /// <value>Local (Por defecto) si no se ha especificado TypeConnection anteriormente.</value>
        public static eConnecction TypeConnection { get; set; }

        static string pQNameStorage;

        /// <summary>
        /// Un valor de tipo QualifiedName que indica la ruta de la base de datos (Winform=Ruta del archivo).
        /// Se utiliza cuando TypeConnection = DataBase para administrar los datos de las conexiones se debe indicar entre
        /// qué repositorio se guardarán los datos correspondientes a ciertas conexiones.
        /// </summary>
        public static string QNameStorage
        {
            get { return pQNameStorage; }
            set
            {
                // Setting the same value keeps the open database set; a new value drops it so the
                // next Init reconnects to the new storage.
                if (pQNameStorage == value) { return; }
                pQNameStorage = value;
                database = null;
            }
        }

        /// <summary>
        /// Ruta física en donde se localiza los diccionarios SQL para los engines instalados.
        /// </summary>
        public static string SqlDicPath {get; set; }

        /// <summary>
        /// Returns to local storage and drops both sets, so the next access reloads the repository
        /// file.
        /// </summary>
        public static void ResetStorage()
        {
            local = null;
            database = null;
            TypeConnection = eConnecction.Local;
            pQNameStorage = "";
            SqlDicPath = "";
        }

        /// <summary>
        /// Switches to database storage with a set built elsewhere, so InitiDB returns early and
        /// skips its own setup.
        /// </summary>
        public static void setConnectionSet(IConnectionSet db){
            TypeConnection = eConnecction.DataBase;
            database = db;
        }
        /// <summary>
        /// Obtiene la implementación del conjunto de conexiones en uso
        /// </summary>
        public static IConnectionSet Storage
        {
            get
            {
                // Init runs first so the set returned is never left unbuilt by a previous reset.
                Init();
                if (TypeConnection == eConnecction.DataBase)
                { return database; }

                return local;
            }
        }

        /// <summary>
        /// Prepara el objeto de almacenamiento para guardar los datos de las conexiones
        /// de manera local.
        /// </summary>
        static void InitLocal()
        {
            // Loaded once; later calls reuse the same set until ResetStorage.
            if (local != null) { return; }

            // The repository path is the file in the working folder, then beside the assembly,
            // then the machine-wide data folder.
            string file = CnnRepo.ConnectionsRepository;

            localConnectionSet ls = new localConnectionSet();
            if (string.IsNullOrEmpty(CfgInterface.urlOpen)) { CfgInterface.urlOpen = "http://www.vendor.example"; }

            if (File.Exists(file))
            {
                // A file that fails to load throws instead of being replaced, so an existing
                // repository is never overwritten.
                if (!ls.Load(file))
                    throw new Exception(ls.lastError);
            }
            else
            {
                ls.New(file);
            }
            
            local = ls;
        }

        /// <summary>
        /// Prepara el objeto de almacenamiento para guardar los datos de las conexiones
        /// en una base de datos en donde se creará las tablas que sean necesarias.
        /// </summary>
        /// <param name="NewDB">Un valor de tipo Boolean que indica que se creará la base de datos
        /// con el nombre indicado en la variable NameDB</param>
        static void InitiDB(bool NewDB = false, bool OnlyStruct = false, string NameDB = "")
        {
            // The local set is needed before the database one because it builds the Access for the
            // qualified name.
            InitLocal(); //Nos preparamos el respositorio como alternativo
            if (database != null) { return; }

            if (string.IsNullOrEmpty(QNameStorage)) { throw new Exception("No ha proporcionado un nombre cualificado válido"); }
            // A qualified name without @ is rejected before any connection is tried.
            if (QNameStorage.IndexOf("@") < 0) { throw new Exception("No ha proporcionado un nombre cualificado válido"); }
            if (NewDB && string.IsNullOrEmpty(NameDB))
                throw new Exception("Se requiere proporcione un nombre para la base de datos");

            talnoza.Data.DataAccess.Access MyAccess = local.NewAccess(QNameStorage);
            if (!string.IsNullOrEmpty(SqlDicPath))
            {
                // The dictionary file is named after the engine, so an engine named X reads X.xml
                // from SqlDicPath.
                string dicFile = Path.Combine(SqlDicPath, MyAccess.Engine.Name + ".xml");
                if (File.Exists(dicFile))
                {
                    MyAccess.Engine.SQLdictionary.sqlAddDictionary(dicFile);
                }
            }

            // Without queries the database set cannot work, so an empty dictionary stops setup
            // here.
            if (MyAccess.Engine.SQLdictionary.count <= 0)
            {
                throw new Exception("Imposible continuar, no ha definido el diccionario de consultas necesario");
            }
            ConnectionSetDB db = new ConnectionSetDB(MyAccess);
            if (string.IsNullOrEmpty(CfgInterface.urlOpen)) { CfgInterface.urlOpen = "http://www.vendor.example"; }

            // A new database takes NameDB; OnlyStruct passes an empty name to build tables only;
            // with neither, nothing is created.
            if (NewDB)
            {
                db.CreateDataBase(NameDB);
            }
            else if (OnlyStruct)
            {
                db.CreateDataBase("");
            }
            database = db;
            // Reaching this point switches storage to the database, even when InitiDB was called
            // by the create method.
            TypeConnection = eConnecction.DataBase;
        }


        /// <summary>
        /// In database mode InitiDB also loads the local set, so a local repository always exists.
        /// </summary>
        static void Init()
        {
            //Siempre nos aseguramos que exista el respositorio por defecto
            //No es posible que no exista la base de datos y que fije a esta
            //como el almacenamiento por defecto.

            if (TypeConnection == eConnecction.DataBase)
            {
                //Aquí podemos usar nuestro repositorio por defecto porque
                //no habrá parámetros para la conexión a la base de datos
                //como tal.

                InitiDB();
            }
            else
            {
                InitLocal();
            }
        }

        /// <summary>
        /// Permite crear la estructura de la base de datos que se utilizará
        /// para guardar los datos de conexiones
        /// </summary>
        /// <param name="NewDB">Un valor de tipo Boolean que indica que se creará la base de datos
        /// con el nombre indicado en la variable NameDB</param>
        public static void CreateStructDataBaseConnecction(bool NewDB = false, bool OnlyStruct = false, string NameDB = "")
        {
            InitiDB(NewDB, OnlyStruct, NameDB);
        }

        /// <summary>
        /// Muestra el ConnectionSetsManager con la finalidad de permitir registrar una conexión
        /// </summary>
        /// <param name="AppId">Id de la aplicación</param>
        /// <param name="EngineTypeName">Nombre del Engine con el cuál se trabaja por defecto</param>
        /// <param name="requireSchemaName">Un valor de tipo Boolean que indica si se requiere el nombre del esquema</param>
        /// <param name="hideSQLDic">Un valor de tipo Boolean que indica si se ocultará los controles para elegir
        /// el diccionario SQL</param>
        public static bool AddConnection(string AppId, string EngineTypeName, bool requireSchemaName,  bool hideSQLDic = true)
        {
            Init();

            WConnection con = new WConnection();
            con.DefaultEngine = EngineTypeName;
            con.RequireSchemaName = requireSchemaName;

            // The dialog writes into the same set Storage would return.
            if (TypeConnection == eConnecction.DataBase) { con.ConnectionSet = database; }
            else {  con.ConnectionSet = local; }
            con.Application = AppId;

            con.VisibleSQLDic(!hideSQLDic);

            if (con.ShowDialog() == DialogResult.OK)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Muestra el ConnectionSetsManager con la finalidad de permitir modificar datos de una conexión
        /// </summary>
        public static void Manage()
        {
            Init();

            ConnectionsManagerWindow f = new ConnectionsManagerWindow();

            if (TypeConnection == eConnecction.DataBase) { f.ConnectionSet = database; }
            else { f.ConnectionSet = local; }

            f.ShowDialog();
        }

        /// <summary>
        /// An existing file opens as a local repository; anything else is taken as a qualified
        /// database name. This never changes the shared Storage.
        /// </summary>
        public static ConnectionsManagerWindow getWindowManager(string qname_Or_file){

            if (string.IsNullOrWhiteSpace(qname_Or_file)) { qname_Or_file = CnnRepo.ConnectionsRepository; }
            
            IConnectionSet ls = null;
            if (File.Exists(qname_Or_file))
            {
                ls = initLocalISet(qname_Or_file);
            }
            else
            {
                ls = InitiDBISet(qname_Or_file);
            }

            ConnectionsManagerWindow f = new ConnectionsManagerWindow();
            f.ConnectionSet = ls;
            return f;
        }

        /// <summary>
        /// Builds a separate local set each call; the shared local set is not touched.
        /// </summary>
        public static IConnectionSet initLocalISet (string file)
        {
            localConnectionSet ls = new localConnectionSet();
            if (string.IsNullOrEmpty(CfgInterface.urlOpen)) { CfgInterface.urlOpen = "http://www.vendor.example"; }

            if (File.Exists(file))
            {
                if (!ls.Load(file))
                    throw new Exception(ls.lastError);
            }
            else
            {
                ls.New(file);
            }
            return ls;
        }

        public static IConnectionSet InitiDBISet(string qname)
        {

            if (string.IsNullOrEmpty(qname)) { throw new Exception("No ha proporcionado un nombre cualificado válido"); }
            if (qname.IndexOf("@") < 0) { throw new Exception("No ha proporcionado un nombre cualificado válido"); }
            
            
            // The Access is built by the current Storage, so Init runs and the shared set may be
            // created as a side effect.
            talnoza.Data.DataAccess.Access MyAccess = Storage.NewAccess(qname);

            // Unlike InitiDB, no dictionary file is loaded here, so the engine must already have
            // queries.
            if (MyAccess.Engine.SQLdictionary.count <= 0)
            {
                throw new Exception("Imposible continuar, no ha definido el diccionario de consultas necesario");
            }
            ConnectionSetDB db = new ConnectionSetDB(MyAccess);
            if (string.IsNullOrEmpty(CfgInterface.urlOpen)) { CfgInterface.urlOpen = "http://www.vendor.example"; }

            return db;
        }

        /// <summary>
        /// Muestra el ConnectionSetsManager con la finalidad de permitir el acceso al repositorio de almacenamiento.
        /// </summary>
        /// <param name="AppName">Un valor de tipo String que indica la aplicación que se desea manejar sus conexiones</param>
        /// <param name="AllowManageConnections">Un valor de tipo Boolean que indica si se permite el uso del botón Manage</param>
        public static string Select(string AppName, Boolean AllowManageConnections = false)
        {
            Init();

            OpenConnectionWindow f = new OpenConnectionWindow();

            if (TypeConnection == eConnecction.DataBase) { f.ConnectionSet = database; }
            else { f.ConnectionSet = local; }

            f.ApplicationName = AppName;
            f.AllowManage = AllowManageConnections;
            // Any result other than OK, including a cancelled dialog, gives an empty string.
            if (f.ShowDialog() == DialogResult.OK)
            {
                return f.ConnectionName;
            }

            return String.Empty;
        }
    }

    /// <summary>
    /// Permite cambiar algunas propiedades del objeto ConnectionSetsManager
    /// </summary>
    public static class CfgInterface
    {
        /// <summary>
        /// Liga a la cuál se dirige si se presiona el texto del enlace que invita a hacernos un comentario
        /// </summary>
        public static string urlOpen { get; set; }

        /// <summary>
        /// Nombre del archivo de imagen que se utilizará como logo en el ConnectionSetsManager
        /// </summary>
        public static string pathLogo { get; set; }
        public static string EngineBackGround { get; set; }
    }

    public static class CnnRepo
    {

        public static string AssemblyDirectory
        {
            get
            {
                // CodeBase is a URI, so the path is unescaped before the folder is taken, turning
                // %20 back into a space.
                UriBuilder uri = new UriBuilder(System.Reflection.Assembly.GetExecutingAssembly().CodeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        public static string ConnectionsRepository
        {
            get
            {
                // A relative FileName is resolved against the current working folder first.
                if (File.Exists(FileName)) { return FileName; }
                if (File.Exists(Path.Combine(AssemblyDirectory, FileName))) { return Path.Combine(AssemblyDirectory, FileName); }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "talnoza\\machine\\connections.xml");
            }
        }

        /// <summary>
        /// Changing this before first use changes where the local repository is looked up.
        /// </summary>
        public static string FileName = "connections.xml";

    }
}
