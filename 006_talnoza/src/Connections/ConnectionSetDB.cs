namespace talnoza.Connections
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;
    using talnoza.Data.DataAccess;
    using talnoza.Data.DataModel;
    using talnoza.Data.DataModel.AccessDriver;

    /// <summary>
    ///     Implementa una definición mediante un conjunto de conexiones ubicadas y almacenadas en un repositorio de datos.
    /// </summary>
    public class ConnectionSetDB : IConnectionSet
    {
        private Driver Driver;

        private AppDB DBApp;

        #region Inicializacion

        /// <summary>
        /// With no Access both fields stay null, and every public member then throws its "driver
        /// not initialized" error.
        /// </summary>
        private void Initialize(Access Ac = null)
        {
            if (Ac == null)
            {
                Driver = null;
                DBApp = null;
                return;
            }

            // The default schema is selected before the Driver is built, so the Driver and the
            // AppDB entity work against that schema.
            Ac.setDB(Ac.Engine.DefaultSchema);
            Driver = new Driver(Ac);
            DBApp = (AppDB) Driver.GetEntityObject(nameof(AppDB));
        }

        public void CreateDataBase(string NameDataBase = "")
        {
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            // With a name, the database is created and becomes the current one, so the tables
            // below go into it; an empty name keeps the current database.
            if (!string.IsNullOrEmpty(NameDataBase))
            {
                if (!Driver.Struct.CreateDatabase(NameDataBase))
                    setError("No se logró crear la base de datos '" + NameDataBase + "'", true);
                else
                    Driver.Access.setDB(NameDataBase);
            }

            Definition Def = Driver.Access.getDataDefinition();

            // The three tables are created in one transaction, in the order AppDB, CnnDB, DicDB; a
            // failure on any of them rolls back and throws.
            Driver.Manipulation.begin();
            Entity E;
            // Tables that already exist are skipped, so running this again on a full repository
            // only runs the commit.
            if (!Def.tableExist("AppDB"))
            {
                E = (Entity) Driver.GetEntityObject("AppDB");
                if (!Driver.Struct.CreateTable(E))
                {
                    Driver.Manipulation.rollback();
                    throw new Exception("No se logro crear la entidad 'AppDB'");
                }
            }

            if (!Def.tableExist("CnnDB"))
            {
                E = (Entity) Driver.GetEntityObject("CnnDB");
                if (!Driver.Struct.CreateTable(E))
                {
                    Driver.Manipulation.rollback();
                    throw new Exception("No se logro crear la entidad 'CnnDB'");
                }
            }

            if (!Def.tableExist("DicDB"))
            {
                E = (Entity) Driver.GetEntityObject("DicDB");
                if (!Driver.Struct.CreateTable(E))
                {
                    Driver.Manipulation.rollback();
                    throw new Exception("No se logro crear la entidad 'DicDB'");
                }
            }

            if (!Driver.Manipulation.commit())
            {
                Driver.Manipulation.rollback();
                throw new Exception("No se lograron crear las entidades: AppDB, CnnDB, DicDB");
            }
        }
        #endregion

        #region Errors

        /// <summary>
        /// Indexed by code minus one, so valid codes run from 1 to 15; code 7 reads
        /// Errors_Table[6].
        /// </summary>
        private string[] Errors_Table = {
            "No se logró establecer conexión con la base de datos del repositorio", // 1
            "La entidad correspondiente a la aplicación es nula", // 2
            "", // 3
            "La aplicación ya se encuentra en el repositorio", // 4
            "", // 5
            "", // 6
            "No se ha iniciado el conjunto de conexiones", // 7
            "El nombre de la aplicación no se encuentra en el repositorio", // 8
            "", // 9
            "", // 10
            "", // 11
            "", // 12
            "", // 13
            "", // 14
            "No hay un adaptador de acceso a datos para el motor solicitado" // 15
        };

        private string  _lastError;
        private int     _lastErrorCode;

        /// <summary>
        /// Free-text errors always record code 100, which keeps them apart from the table codes 1
        /// to 15.
        /// </summary>
        private void setError(
            string description,
            bool raiseException = false) {
            _lastError = description;
            _lastErrorCode = 100;
            if (raiseException)
                throw new Exception(description);
        }
        /// <summary>
        /// When raising, the message adds the last exception recorded by Driver.Access after a
        /// "\r\n|" separator.
        /// </summary>
        private void setError(int code, bool raiseException = false)
        {
            _lastError = Errors_Table[code - 1];
            _lastErrorCode = code;
            if (raiseException)
                throw new Exception(Errors_Table[(code - 1)] + "\r\n|" + Driver.Access.LastException.Exception);
        }
        private void setError() { throw new Exception(_lastError); }

        /// <summary>
        /// Prefers the message of the last Access exception over msg, and records nothing while
        /// Driver is null.
        /// </summary>
        private void setErrAccess(string msg = "", bool RaiseExeption = false)
        {
            if (Driver != null)
                setError(Driver.Access.LastException == null ? msg : ((Exception) Driver.Access.LastException.Exception).Message, RaiseExeption);
        }
        /// <summary>
        /// Every public member calls this first, so lastError and lastErrorCode describe only the
        /// latest call.
        /// </summary>
        private void ClearError()
        {
            _lastErrorCode = 0;
            _lastError = "";
        }
        #endregion

        /// <summary>
        /// Constructor.
        /// </summary>
        public ConnectionSetDB()
        {
            Initialize();
            ClearError();
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="Ac">Acceso a la base de datos.</param>
        public ConnectionSetDB(Access Ac)
        {
            // The error state is reset before Initialize, so it is already empty if Initialize
            // throws.
            ClearError();
            Initialize(Ac);
        }

        #region Auxiliar methods

        /// <summary>
        /// Takes the part before '@' in "CnnName@AppName": "Main@Sales" gives "Main". A name with
        /// no '@', or one that starts with '@', gives an empty string.
        /// </summary>
        private string CnnName(string cnnQName)
        {
            if (string.IsNullOrEmpty(cnnQName))
                return string.Empty;
            if (cnnQName.IndexOf('@') <= 0)
                return string.Empty;
            return cnnQName.Split('@')[0];
        }

        /// <summary>
        /// Takes the part after the first '@': "Main@Sales" gives "Sales". A string with no '@' is
        /// used as a whole as the application name, so "Sales" gives "Sales".
        /// </summary>
        private string AppName(string cnnQName)
        {
            if (string.IsNullOrEmpty(cnnQName))
                return string.Empty;
            if (cnnQName.IndexOf('@') < 0) //si no tiene el arroba se toma, el parametro, como nombre de la app
                return cnnQName;
            return cnnQName.Split('@')[1];
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' literal in the load filters:
        /// O'Neil becomes O''Neil. Null stays null.
        /// </summary>
        private string Quote(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the 32 hex digits of a new Guid with the dashes removed.
        /// </summary>
        private string NewGUID() { return Guid.NewGuid().ToString().Replace("-", "");}
        #endregion

        /// <summary>
        /// Written by NewEngine with the engine type it resolved, and read back by NewAccess to
        /// build the matching Access.
        /// </summary>
        private string tmpEngine = "";


        #region Interfaz IConnectionSet

        public string lastError
        {
            get { return _lastError;}
        }
        
        public int lastErrorCode
        {
            get { return _lastErrorCode; }
        }


        /// <summary>
        /// Agrega una aplicación al repositorio.
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación.</param>
        /// <param name="SQLDictionaries">
        /// Define los diccionarios SQL de configuración de la aplicación.
        /// </param>
        public void AddApplication(
            string AppName, 
            Dictionary<string,string> SQLDictionaries)
        {
            // Returns with no error recorded when the application is saved; a failed save records
            // the error and does not throw.
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (DBApp == null)
                setError(3, true);

            // A load that succeeds means an application with this name already exists, so error 4
            // is thrown.
            if (Driver.Manipulation.load(DBApp,
                    "AppName='" + Quote(AppName) + "'", loadLevel.LinkedOnly))
                setError(4, true);

            // A fresh entity takes the place of the one used for the lookup, so the save creates a
            // new row.
            DBApp = (AppDB) Driver.GetEntityObject(nameof(AppDB));
            DBApp.AppName = AppName;

            if (SQLDictionaries != null)
                foreach (var Dic in SQLDictionaries)
                {
                    // Each key is an engine name and each value is a path to a file; the whole
                    // file text is stored as that engine's dictionary.
                    DicDB D = (DicDB) DBApp.DetalleDic.NewItem();
                    D.DicEngine = Dic.Key;
                    D.DicData = File.ReadAllText(Dic.Value);
                    DBApp.DetalleDic.add(D);
                }

            if (!Driver.Manipulation.save(DBApp))
                setErrAccess("No se logró guardar la aplicación '" + AppName + "'");
        }

        /// <summary>
        /// Obtiene o establece un diccionario.
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación.</param>
        /// <param name="EngineType">Tipo de motor de acceso.</param>
        /// <param name="SQLDicFile">Ruta al fichero del diccionario.<br/>Nulo u vació define que la instrucción es una consulta.</param>
        public void SetDictionary(
            string AppName, string EngineType, string SQLDicFile)
        {
            // An empty file path runs a query and returns; a path writes the file text as the
            // dictionary of the application and engine.
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (DBApp == null)
                setError(7, true);

            Parameters P = new Parameters();
            P.add("App", AppName);
            P.add("Eng", EngineType);

            //Para obtenerlo
            if (string.IsNullOrEmpty(SQLDicFile))
            {
                Driver.Query.execute("sys_F3CF9C9D131D4616AE074CDC378304AA", P);
                return;
            }

            //Para establecerlo
            //se verifica si se tiene el diccionario en la BD
            object o = Driver.Query.scalar("sys_0F587645D1EF4701ABE2B767E7EC2166", P);
            // A null scalar counts as 0, which means no dictionary exists yet for this application
            // and engine.
            int fk = o == null ? 0 : Convert.ToInt32(o);

            //Si existe se actualiza
            if (fk > 0)
            {
                // The "App" and "Eng" parameters are cleared so that only the new text and the key
                // are passed to the update.
                P.clear();
                P.add("DicData", File.ReadAllText(SQLDicFile));
                P.add("PK", fk);
                Driver.Query.scalar("sys_4987C7E404CA4D97B00A55A53F5813AE", P); // se actualiza
                return;
            }

            //si no existe se crea
            Driver.Manipulation.load(DBApp, 
                "AppName='" + Quote(AppName) + "'",loadLevel.LinkedOnly);
            // The application is loaded first so the new dictionary can point to its row.
            DicDB D = (DicDB) Driver.GetEntityObject(nameof(DicDB));
            D.DicEngine = EngineType;
            D.DicData = File.ReadAllText(SQLDicFile);
            D.DicFkApp = DBApp;
            if (!Driver.Manipulation.save(D))
            {
                setErrAccess("No se logró guardar el diccionario '" + SQLDicFile +
                             "'");
                return;
            }
        }

        /// <summary>
        /// Obtiene la legtura de los tipos de motores y sus diccionarios de una aplciación.
        /// </summary>
        public Dictionary<string,string> DictionariesOf(string AppName)
        {
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            Parameters P = new Parameters();
            P.add("App", AppName);

            // Column 0 holds the engine name and column 1 the dictionary text.
            DataTable Tb = Driver.Query.datatable("sys_60E6A953EDF3437BB1D9AAC11474C17C", P);
            Dictionary<string,string> Dictionaries = new Dictionary<string,string>();

            // A null table or one with no rows gives an empty dictionary rather than null.
            if(Tb == null)
                return Dictionaries;

            if (Tb.Rows.Count <= 0)
                return Dictionaries;

            // When an engine appears more than once, the first row is kept and later ones are
            // ignored.
            foreach (DataRow Row in Tb.Rows)
                if (!Dictionaries.ContainsKey(Row[0].ToString()))
                    Dictionaries.Add(Row[0].ToString(), Row[1].ToString());

            return Dictionaries;
        }

        /// <summary>
        /// Delete an application from repostitory.
        /// </summary>
        /// <param name="AppName">Name of the application.</param>
        public void DelApplication(string AppName)
        {
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (DBApp == null)
                setError(7, true);

            Parameters P = new Parameters();
            P.add("App", AppName);
            // A null scalar becomes 0, and 0 or less means the application was not found (error
            // 8).
            int appPk = (int?) Driver.Query.scalar("sys_339D3939CA2D4CF19D0D8139A02D9E81", P) ?? 0;
            if(appPk <= 0)
                setError(8, true); // La app no se encuentra en el repositorio

            P.clear();
            P.add("App", appPk);

            //Se comienza a eliminar
            Driver.Access.LastException.Exception = null;
            // The three deletes run in this order inside one transaction; any recorded exception
            // rolls all of them back.
            Driver.Manipulation.begin();
            Driver.Query.execute("sys_B4602C6EA5A945938B48093DF2FC8F22", P);
            Driver.Query.execute("sys_B8FFF5DFB71C4BE09EFB36A1A5442262", P);
            Driver.Query.execute("sys_48CD75AF67E34CC5A874738DE0E2755B", P);
            if (Driver.Access.LastException.Exception != null)
            {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados: " + Driver.Access.LastException.Exception?.ToString());
                return;
            }

            if (!Driver.Manipulation.commit())
            { 
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados");
            }
        }

        /// <summary>
        /// Add a new connection to an application.
        /// </summary>
        /// <param name="AppName">Name of the application.</param>
        /// <param name="CnnName">Name of the connection.</param>
        /// <param name="Default">Determine if it is a default connection.</param>
        /// <param name="EngineType">Type of the engine associate to the connection.</param>
        /// <param name="XmlSettings">Settings of the connection, principal of Xml type.</param>
        /// <param name="ConnectionSQLDictionaryFile">Path to the SQL dictionaty associate.</param>
        public void AddConnection(string AppName, string CnnName, bool Default, string EngineType, string XmlSettings,
            string ConnectionSQLDictionaryFile)
        {
            // Throws if the application is missing or already has a connection with this name.
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (DBApp == null)
                setError(7, true);

            if(!Driver.Manipulation.load(DBApp, 
                    "AppName='" + Quote(AppName) + "'", loadLevel.WithChildrens))
                setError(8, true); // No existe la aplicacion

            CnnDB CnnDB = (CnnDB) Driver.GetEntityObject(nameof(CnnDB));
            // The lookup is limited to this application's key, so the same connection name can
            // exist under another application.
            if(Driver.Manipulation.load(CnnDB,
                "CnnName='"+Quote(CnnName)+"' and Fk_App=" + DBApp.sys_pk, loadLevel.LinkedOnly))
                setError("Ya existe una conexion con el nombre '" + CnnName + "' para la aplicación '" + AppName + "'", true);

            CnnDB = (CnnDB) Driver.GetEntityObject(nameof(CnnDB));
            CnnDB.CnnDefault = Default;
            CnnDB.CnnName = CnnName;
            CnnDB.CnnEngine = EngineType;
            CnnDB.CnnSettings = XmlSettings;
            CnnDB.Fk_App = DBApp;

            // Clearing the other defaults, saving the connection and saving its dictionary share
            // one transaction, so a failure rolls all of them back.
            Driver.Manipulation.begin();
            
            //Si el nuevo elemento es predeterminado, eliminar la marca a todos los demas
            if (Default)
            {
                Parameters P = new Parameters();
                P.add("App", DBApp.sys_pk);
                Driver.Query.execute("sys_B1B9012AA79B4BBEBDA6627E7148506D", P);
            }

            if (!Driver.Manipulation.save(CnnDB))
            {
                Driver.Manipulation.rollback();
                setErrAccess("", true);
            }

            // The dictionary takes the EngineType argument as its engine name.
            if (!string.IsNullOrEmpty(ConnectionSQLDictionaryFile))
            {
                string DicData = File.ReadAllText(ConnectionSQLDictionaryFile);
                DicDB Dic = (DicDB) Driver.GetEntityObject(nameof(DicDB));
                Dic.DicEngine = EngineType;
                Dic.DicData = DicData;
                // The dictionary is linked to both the new connection and the application.
                Dic.DicFkCnn = CnnDB;
                Dic.DicFkApp = DBApp;
                if (!Driver.Manipulation.save(Dic))
                {
                    Driver.Manipulation.rollback();
                    setErrAccess("", true);
                }
            }

            if (!Driver.Manipulation.commit())
            {
                Driver.Manipulation.rollback();
                setErrAccess("No se logro guardar la conexión '" + CnnName + "' de la aplicación '" + AppName + "'");
                
            }
        }

        /// <summary>
        /// Actualiza las propiedades de conexión para una aplicación
        /// existente en el repositorio.
        /// </summary>
        public void UpdateConnection(string AppName, string CnnName, string XmlSettings)
        {
            // Only the settings are changed; the name, engine and default flag keep their stored
            // values.
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (DBApp == null)
                setError(7, true);

            if (!Driver.Manipulation.load(DBApp,
                    "AppName='" + Quote(AppName) + "'", loadLevel.WithChildrens))
                setError(8, true); // No existe la aplicacion

            CnnDB CnnDB = (CnnDB) Driver.GetEntityObject(nameof(CnnDB));
            if (!Driver.Manipulation.load(CnnDB,
                "CnnName='" + Quote(CnnName) + "' and Fk_App=" + DBApp.sys_pk,
                loadLevel.WithChildrens))
                setError("No se pudo encontrar la conexión  '" + CnnName +
                         "' para la aplicación '" + AppName + "'", true);

            CnnDB.CnnSettings = XmlSettings;

            Driver.Manipulation.begin();
            if (!Driver.Manipulation.save(CnnDB))
            {
                Driver.Manipulation.rollback();
                setErrAccess("Error al actualizar propiedades de la conexión", true);
            }

            if (!Driver.Manipulation.commit())
            {
                Driver.Manipulation.rollback();
                setErrAccess("No se logro guardar la conexión '" + CnnName + "' de la aplicación '" + AppName + "'");
            }
        }

        /// <summary>
        /// Elimina una conexión de la aplicación.
        /// </summary>
        /// <param name="cnnQName">Nombre calificado de la conexió. Formato: [CnnName@AppName].</param>
        public void DelConnection(string cnnQName)
        {
            // cnnQName is split before the checks, so a bare application name gives an empty
            // connection name, and the lookup below then fails.
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (DBApp == null)
                setError(7, true);

            if (!Driver.Manipulation.load(DBApp, 
                "AppName='" + Quote(AppName) + "'", loadLevel.WithChildrens))
                setError(8, true); // No existe la aplicacion

            CnnDB CnnDB = (CnnDB) Driver.GetEntityObject(nameof(CnnDB));
            if(!Driver.Manipulation.load(CnnDB, 
                "Fk_App=" + DBApp.sys_pk + " and CnnName='"+Quote(CnnName)+"'", loadLevel.WithChildrens))
                setError("La conexión '"+CnnName+"' no existe en la aplicación '"+AppName+"'", true);
            
            // The connection's dictionaries are removed before the connection itself, all in one
            // transaction.
            Driver.Manipulation.begin();
            foreach (DicDB D in CnnDB.DetalleDic)
                if (!Driver.Manipulation.delete(D.name, D.sys_pk) || !Driver.Manipulation.remove(D.name, D.sys_pk))
                {
                    Driver.Manipulation.rollback();
                    setErrAccess("No se logró eliminar los datos solicitados");
                    return;
                }

            if (!Driver.Manipulation.delete(CnnDB.name, CnnDB.sys_pk) || 
                !Driver.Manipulation.remove(CnnDB.name, CnnDB.sys_pk))
            {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados");
                return;
            }

            if (!Driver.Manipulation.commit())
            {
                Driver.Manipulation.rollback();
                setErrAccess("No se logró eliminar los datos solicitados");
                return;
            }
        }

        /// <summary>
        /// Establece la conexión como predeterminada de la aplicación.
        /// </summary>
        /// <param name="cnnQName">Nombre calificado de la conexió. Formato: [CnnName@AppName].</param>
        public void SetAsDefault(string cnnQName)
        {
            // Makes this connection the only default of its application.
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (DBApp == null)
                setError(7, true);
            
            if (!Driver.Manipulation.load(DBApp,
                "AppName='" + Quote(AppName) + "'", loadLevel.EntityOnly))
                setError(8, true); // No existe la aplicacion

            CnnDB CnnDB = (CnnDB)Driver.GetEntityObject(nameof(CnnDB));
            if (!Driver.Manipulation.load(CnnDB, "Fk_App=" + DBApp.sys_pk + " and CnnName='" + Quote(CnnName) + "'",
                loadLevel.LinkedOnly))
                setError("La conexión '" + CnnName + "' no existe en la aplicación" + AppName + "'", true);
            
            //Si el nuevo elemento es predeterminado, eliminar la marca a todos los demas
            Parameters P = new Parameters();
            P.add("App", DBApp.sys_pk);
            Driver.Query.execute("sys_B1B9012AA79B4BBEBDA6627E7148506D", P);

            CnnDB.CnnDefault = true;
            if (!Driver.Manipulation.save(CnnDB))
            {
                setErrAccess(
                    "No se logró establecer como predeterminada la conexión '" + CnnName + "' de la aplicación '" +
                    AppName + "'");
                return;
            }
        }


        /// <summary>
        /// Obtiene una lista con los nombres de la aplicaciones del repositorio.
        /// </summary>
        /// <returns>Lista con los nombres de las aplicacioens del repositorio.</returns>
        public IList<string> Applications()
        {
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            List<string> names = new List<string>();

            // A null reader gives an empty list; the reader is closed once all rows are read.
            var R = Driver.Query.rowset("sys_5952B004B36542578302C52C03CD5159", null);
            if (R != null)
                while (R.Read())
                    names.Add(R[0].ToString());
            if (R != null) R.Close();

            return names;
        }

        /// <summary>
        /// Obtiene una lista con los nombres de las coneciones de 
        /// una aplicación.
        /// </summary>
        /// <param name="AppName">Nombre de la aplicacion.</param>
        /// <returns>Lista con los nombres calificados de las conexiones de la aplicación.</returns>
        public IList<string> Connections(string AppName)
        {
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);
            
            // Throws error 8 for an unknown application, because DBApp.sys_pk is needed as the
            // query key.
            if (!Driver.Manipulation.load(DBApp,
                    "AppName='" + Quote(AppName) + "'", loadLevel.LinkedOnly))
                setError(8, true);

            Parameters P = new Parameters();
            P.add("App", DBApp.sys_pk);
            // Each row's first column is added to the list as it stands.
            var R = Driver.Query.rowset("sys_E6C3F266745E4AC08326115120DD905D", P);
            List<string> names = new List<string>();

            if (R != null)
                while (R.Read())
                    names.Add(R[0].ToString());
            if (R != null) R.Close();

            return names;
        }


        /// <summary>
        /// Obtiene una lista de las distintas implementaciones
        /// del motor de acceso de baja capa.
        /// </summary>
        public IList<string> EngineTypes()
        {
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            List<string> names = new List<string>();

            // Lists the engine type names found in the repository; a null reader gives an empty
            // list.
            var R = Driver.Query.rowset("sys_A85387CE9D4349FE9CBA3EA4025EA2B0", null);
            if (R != null)
                while (R.Read())
                    names.Add(R[0].ToString());
            if (R != null) R.Close();

            return names;
        }

        /// <summary>
        /// Obtiene el nombre de la conexión por defecto para una aplicación.
        /// </summary>
        /// <param name="AppName">Nombre de la aplicación.</param>
        /// <returns>Cadena con el nombre calificado de la conexión solicitada.</returns>
        public string GetDefaultConnectionName(string AppName)
        {
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            // The result of the load is not checked.
            Driver.Manipulation.load(DBApp,
                "AppName='" + Quote(AppName) + "'", loadLevel.LinkedOnly);

            Parameters P = new Parameters();
            P.add("App", DBApp.sys_pk);
            object O = Driver.Query.scalar("sys_CBE8522E9EEE43CB910491A3D4084A76", P);
            // A null scalar returns an empty string.
            return (O ?? "").ToString();
        }


        /// <summary>
        /// Comrpueba la existencia de una conexión.
        /// </summary>
        /// <param name="cnnQName">Nombre calificado de la connexión. Formato [CnnName@AppName].</param>
        /// <returns>True es la siginación existe falso en otro caso.</returns>
        public bool Exist(string cnnQName)
        {
            ClearError();
            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            // A cnnQName with no '@' passes an empty connection name.
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            Parameters P = new Parameters();
            P.add("App", AppName);
            P.add("Cnn", CnnName);
            // A null scalar counts as false; any other value must read as "True" or "False", or
            // bool.Parse throws.
            return bool.Parse((Driver.Query.scalar("sys_AACD067E0C1C46F48E23AA42A175B162", P) ?? "false").ToString());
        }

        /// <summary>
        /// Realiza la carga del amacén de conexiones a partir de un definición.
        /// </summary>
        /// <param name="cnnQName">Nombre de la connexión. Formato [CnnName@AppName]</param>
        /// <returns>El motor de acceso.</returns>
        public Engine NewEngine(string cnnQName)
        {
            // Reads the implementation class and the encrypted settings of the connection, picks
            // an engine type, and returns an Engine set up with the decrypted settings.
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (!Driver.Manipulation.load(DBApp,
                "AppName='" + Quote(AppName) + "'", loadLevel.LinkedOnly))
                setError(8, true);

            DataTable DT = null;
            Parameters P = new Parameters();
            string EngineType = "";
            string EngineImplement = "";
            string cnnConfig = "";

            P.add("App", AppName);
            P.add("Cnn", CnnName);
            //Obtener información de la conexión particular
            if (!string.IsNullOrEmpty(CnnName))
            {
                DT = Driver.Query.datatable("sys_5DC54612A3FD47C7969B282F530A8002", P);
                if (DT != null)
                    if (DT.Rows.Count > 0)
                    {
                        EngineImplement = DT.Rows[0][0].ToString(); //nombre de la clase que implementa Acceso
                        cnnConfig = DT.Rows[0][1].ToString();       //configuración de la conexión
                    }
            }
            //Obtener motor enlazado a conexión

            object O = Driver.Query.scalar("sys_EBA750FEDBB443819CC7A351D4530B92", P);
            // The engine type tied to the connection comes first; the application's engine type is
            // used only when that is empty.
            EngineType = O == null ? "" : O.ToString();
            //Obtener motor de la aplicación
            if (string.IsNullOrEmpty(EngineType))
            {
                O = Driver.Query.scalar("sys_0B146A61358047068B5F3D5E7D2D8454", P);
                EngineType = O == null ? "" : O.ToString();
            }

            // Missing settings throw here, before the implementation is created or any decryption
            // is attempted.
            if (string.IsNullOrEmpty(cnnConfig)) 
                setError("No se pudo obtener una referencia a las conexiones", true);

            // The implementation starts with no dictionary file; its dictionary is loaded below.
            var b = new object[1];
            b[0] = "";

            var E = (Engine)Adapters.AdaptersManager.ImplementationOf(EngineType, 
                typeof(Engine).FullName, b);

            if (E == null) { setError(15, true); }

            // The stored settings are Base64 text and are decoded here before being applied.
            cnnConfig = Adapters.AdaptersManager.DecryptBase64(cnnConfig);
            E.SetProperties(cnnConfig);
            // As in localConnectionSet: the connection's own dictionary, else the application's for the engine type.
            string Dic = null;
            CnnDB Cnn = (CnnDB) Driver.GetEntityObject(nameof(CnnDB));
            P.add("FkApp", DBApp.sys_pk);
            if (Driver.Manipulation.load(Cnn, "Fk_App=@FkApp and CnnName=@Cnn", P, loadLevel.WithChildrens))
                foreach (DicDB D in Cnn.DetalleDic) Dic = Dic ?? D.DicData;
            if (Dic == null) DictionariesOf(AppName).TryGetValue(EngineType, out Dic);
            if (!string.IsNullOrEmpty(Dic)) E.SQLdictionary.sqlAddDictionary(Dic);
            // Recorded last, so it is set only when an Engine was built and configured.
            tmpEngine = EngineType;
            return E;
        }

        /// <summary>
        /// Realiza la carga del amacén de conexiones a partir de un definición.
        /// </summary>
        /// <param name="cnnQName">Nombre de la connexión. Formato [CnnName@AppName]</param>
        /// <returns>Acceso a datos</returns>
        public Access NewAccess(string cnnQName)
        { return NewAccess(cnnQName, false); }

        /// <summary>
        /// Realiza la carga del amacén de conexiones a partir de un definición.
        /// </summary>
        /// <param name="cnnQName">Nombre de la connexión. Formato [CnnName@AppName]</param>
        /// <param name="Closed">Determina si la conexión obtenida es abierta o cerrada.</param>
        /// <returns>Acceso a datos</returns>
        public Access NewAccess(string cnnQName, bool Closed)
        {
            // Opens the connection unless Closed is true; a closed Access still holds no Engine.
            ClearError();
            string AppName = this.AppName(cnnQName);
            string CnnName = this.CnnName(cnnQName);

            if (Driver == null)
                setError("El driver no se ha inicializado", true);

            if (!Driver.Manipulation.load(DBApp, 
                "AppName='" + Quote(AppName) + "'", loadLevel.LinkedOnly))
                setError(8, true);

            // Reset before NewEngine, which sets it to the engine type that the Access below is
            // created from, so the Access matches the Engine.
            tmpEngine = "";
            Engine E = NewEngine(cnnQName);
            Access Ac = (Access)Adapters.AdaptersManager.ImplementationOf(tmpEngine, typeof(Access).FullName, null);

            if (E == null) { setError(15, true); }
            if (Ac == null) { setError(15, true); }

            // connect receives the configured Engine only when an open connection is wanted.
            if (!Closed) Ac.connect(E);

            return Ac;
        }
        #endregion
    }
}
