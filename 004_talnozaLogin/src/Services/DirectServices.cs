/*
 * Implements IServices by talking to the database directly through an IDataAccessDriver. Connect
 * must run first. It opens an Access from Manager.Storage, binds the driver to it, checks the user
 * row and password hash, inserts a session row and fills DataSession. Every later call goes
 * through Acceso, which requires a connected Access and clears its last error. Error turns a
 * failure recorded on Access.LastException into an exception carrying the engine's message. The
 * JSON overloads convert text with JsonText and delegate to the object overloads and the entity
 * helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using talnoza.Connections;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;
using talnoza.Data.Serialization;
using talnoza.Login;

namespace talnoza.Services
{
    /// <summary>
    /// Servicios directos sobre la base de datos (opción "db" del inicio de sesión): abre la conexión
    /// "conexion@aplicacion" del repositorio, valida al usuario contra las tablas de seguridad, registra
    /// la sesión y ejecuta consultas con nombre y operaciones de entidades sobre el driver.
    /// </summary>
    public class DirectServices : IServices
    {
        #region Consultas del diccionario SQL

        /// <summary>
        /// Keys in the SQL dictionary, used by Connect, Disconnect, CheckPermission and
        /// BurnTempPermission.
        /// </summary>
        internal const string qUsuario = "sys_CF262E0785804F7B91A7DD77F3057C0D";
        internal const string qSesionAgregar = "sys_4E6B8DCE650A4098A1635E35F21F7433";
        internal const string qSesionCerrar = "sys_9B5B96371D3544B881ABAE47B883900C";
        internal const string qPermiso = "sys_57D69DE196AB43089F24108CDFAC3F56";
        internal const string qQuemarPermiso = "sys_A91FC7F02ABF412DBC9E0C9DD56BA430";

        #endregion

        protected IDataAccessDriver driver;
        /// <summary>
        /// DataSession returns this same instance, so callers see the later Clear calls and writes
        /// made by Connect and Disconnect.
        /// </summary>
        readonly Dictionary<string, string> dataSession = new Dictionary<string, string>();

        public DirectServices(IDataAccessDriver driver)
        {
            this.driver = driver;
            IdSession = "";
        }

        #region Sesión

        public string IdSession { get; protected set; }
        public string Account { get; set; }
        public IDictionary<string, string> DataSession { get { return dataSession; } }
        public bool UseHashMD5Unicode { get; set; }

        /// <summary>
        /// Abre la conexión indicada por qname ("conexion@aplicacion"), valida usuario y contraseña y
        /// registra la sesión.
        /// </summary>
        public void Connect(string qname, string user, string pwd)
        {
            // Only checks that an @ is present; Storage.NewAccess receives the whole qname.
            if (string.IsNullOrEmpty(qname) || qname.IndexOf('@') < 0)
                throw new Exception("No ha proporcionado un nombre cualificado válido");

            Access acc = Manager.Storage.NewAccess(qname);
            if (acc == null || !acc.Connected)
            {
                // When an Access was created but could not connect, its recorded error message is
                // appended to the exception.
                Exception ex = acc == null ? null : acc.LastException.Exception as Exception;
                throw new Exception("No fue posible conectar con '" + qname + "'" + (ex == null ? "" : ": " + ex.Message));
            }
            // The driver must be bound to the new Access before Table and Execute run, since
            // Acceso reads driver.Access.
            driver.Initialize(acc);

            try
            {
                // A null user is looked up as an empty string; an unknown user gets the same
                // message as a wrong password.
                DataTable dt = Table(qUsuario, Consultas.Params("usuario", user ?? ""));
                if (dt.Rows.Count == 0)
                    throw new Exception("Usuario o contraseña incorrectos");
                // The stored UserPwd is compared case-insensitively with the MD5 of the password,
                // with UseHashMD5Unicode passed through; a null password is hashed as empty.
                string hash = InfoPassword.GetMD5(pwd ?? "", UseHashMD5Unicode);
                if (!string.Equals(Convert.ToString(dt.Rows[0]["UserPwd"]), hash, StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Usuario o contraseña incorrectos");

                string idSession = Consultas.NuevoGuid();
                // The session row gets its own GUID, separate from idSession; both are 32
                // upper-case hex characters from NuevoGuid.
                Execute(qSesionAgregar, Consultas.Params("guid", Consultas.NuevoGuid(),
                    "fkuser", Convert.ToInt32(dt.Rows[0]["sys_pk"]), "usuario", Convert.ToString(dt.Rows[0]["UserID"]),
                    "idsession", idSession, "equipo", Environment.MachineName));
                // IdSession is set only after the session row is inserted, so a failed insert
                // leaves the previous value.
                IdSession = idSession;
            }
            catch (Exception)
            {
                // A failure after the Access opened disconnects it before rethrowing, so a
                // rejected login leaves no open connection behind.
                acc.disconnect();
                throw;
            }

            // Reached only on success; the values of any earlier session are replaced.
            dataSession.Clear();
            dataSession["qname"] = qname;
            dataSession["user"] = user;
            dataSession["idsession"] = IdSession;
        }

        /// <summary>
        /// Cierra la sesión registrada (la conexión la cierra quien la abrió con el driver).
        /// </summary>
        public void Disconnect()
        {
            // The closing query runs only when a session exists and the connection is still up. If
            // it throws, the local state below is not cleared.
            if (!string.IsNullOrEmpty(IdSession) && driver.Access != null && driver.Access.Connected)
                Execute(qSesionCerrar, Consultas.Params("idsession", IdSession));
            IdSession = "";
            dataSession.Clear();
        }

        public bool CheckPermission(string user, string idPermission)
        {
            object n = Scalar(qPermiso, Consultas.Params("usuario", user ?? "", "permiso", idPermission ?? ""));
            // Any positive count grants the permission, e.g. 3 is true, while 0 or a null result
            // is false.
            return n != null && Convert.ToInt64(n) > 0;
        }

        /// <summary>
        /// Marca como usado el permiso temporal del código; un código inexistente o ya usado es un error.
        /// </summary>
        public void BurnTempPermission(string code)
        {
            // Execute returns the affected row count, so zero means no row matched the code.
            if (Execute(qQuemarPermiso, Consultas.Params("codigo", code ?? "")) <= 0)
                throw new Exception("El código de autorización no existe o ya fue utilizado");
        }

        #endregion

        #region Llamadas JSON

        public string Get(string id, string JSONparameters, ResultType type)
        {
            // The JSON parameters become Parameters, and the table or scalar result is written
            // back as JSON.
            return JsonText.Write(Get(id, JsonText.ToParameters(JSONparameters), type));
        }

        public string Get(SwapFormat format, string entityType, int sys_pk, loadLevel level)
        {
            // format is not used here; the entity is always written as JSON.
            return JsonText.Write(GetEntity(entityType, sys_pk, level));
        }

        public string Get(SwapFormat format, string entityType)
        {
            return JsonText.Write(NewEntity(entityType));
        }

        public void Put(SwapFormat format, string JSONEntity)
        {
            Put(EntityFromJson(JSONEntity));
        }

        public ActionResult Put(string id, string JSONparameters)
        {
            return Put(id, JsonText.ToParameters(JSONparameters));
        }

        #endregion

        #region Llamadas con objetos

        public object Get(string service, Parameters parameters, ResultType type = ResultType.table)
        {
            // Any type other than scalar returns a DataTable.
            if (type == ResultType.scalar)
                return Scalar(service, parameters);
            return Table(service, parameters);
        }

        /// <summary>
        /// Ejecuta la consulta con nombre. Data lleva la primera fila (JSON) si la consulta devuelve
        /// filas, o el número de filas afectadas.
        /// </summary>
        public ActionResult Put(string service, Parameters parameters)
        {
            Access acc = Acceso;
            try
            {
                // Runs the dictionary SQL on the Access directly rather than through driver.Query,
                // so the shape of the reader decides the result.
                string sql = acc.Engine.SQLdictionary[service];
                if (string.IsNullOrEmpty(sql))
                    throw new Exception("La consulta '" + service + "' no existe en el diccionario SQL");
                using (DbCommand cmd = acc.command(sql, parameters))
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    object data = null;
                    // A result set gives JSON: one row as an object, several rows as the table,
                    // and an empty set leaves data null. With no columns, the affected count is
                    // returned, e.g. an UPDATE of 4 rows gives 4.
                    if (r.FieldCount > 0)
                    {
                        DataTable t = Query.ToTable(r);
                        if (t.Rows.Count > 0)
                            data = JsonText.Write(t.Rows.Count == 1 ? (object)Fila(t.Rows[0]) : t);
                    }
                    else
                        data = r.RecordsAffected;
                    return new ActionResult(true, "", data);
                }
            }
            catch (Exception ex)
            {
                // Query errors are recorded on the Access and returned as a failed result rather
                // than thrown; Acceso above still throws when there is no connection.
                acc.setException(ex);
                return new ActionResult(false, ex.Message);
            }
        }

        public void Put(Entity entity)
        {
            Access acc = Acceso;
            // save reports failure by returning false, which is turned into an exception here.
            if (!driver.Manipulation.save(entity))
                throw Error(acc, "No fue posible guardar la entidad '" + entity.name + "'");
        }

        public void Delete(string entityType, int sys_pk, bool physical)
        {
            Access acc = Acceso;
            // physical chooses remove; otherwise delete is called on the driver's Manipulation.
            bool ok = physical ? driver.Manipulation.remove(entityType, sys_pk) : driver.Manipulation.delete(entityType, sys_pk);
            if (!ok)
                throw Error(acc, "No fue posible eliminar el registro " + sys_pk + " de '" + entityType + "'");
        }

        #endregion

        #region Entidades

        /// <summary>
        /// Entidad leída por su llave.
        /// </summary>
        internal Entity GetEntity(string entityType, int sys_pk, loadLevel level)
        {
            Entity e = NewEntity(entityType);
            Access acc = Acceso;
            // Loads by sys_pk through a named parameter; false, for a missing row or a failure,
            // becomes an exception.
            if (!driver.Manipulation.load(e, "sys_pk = @sys_pk", Consultas.Params("sys_pk", sys_pk), level))
                throw Error(acc, "No existe el registro " + sys_pk + " de '" + entityType + "'");
            return e;
        }

        /// <summary>
        /// Entidad nueva del tipo indicado: la del driver, o una genérica con las columnas de su tabla.
        /// </summary>
        internal Entity NewEntity(string entityType)
        {
            if (string.IsNullOrEmpty(entityType))
                throw new Exception("No se indicó el tipo de la entidad");
            // A driver-defined entity object is used first; a generic entity is built from the
            // table's columns only when the driver returns none.
            Entity e = driver.GetEntityObject(entityType) as Entity;
            if (e != null)
                return e;

            Access acc = Acceso;
            e = new Entity(entityType);
            // Gives the generic entity the driver's factory for creating entity objects by type
            // name.
            e.NewObjectbyType = driver.GetEntityObject;
            try
            {
                // WHERE 1 = 0 returns no rows but still exposes the column names and types; the
                // table name goes through acc.quote.
                using (DbCommand cmd = acc.command("SELECT * FROM " + acc.quote(entityType) + " WHERE 1 = 0", null))
                using (DbDataReader r = cmd.ExecuteReader())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        // Skips names the entity already contains, so a repeated column adds only
                        // one field.
                        if (e.Contains(r.GetName(i))) continue;
                        e.addField(TipoDe(r.GetFieldType(i)), r.GetName(i), false, false, false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading the columns is reported as a missing entity, with the
                // engine's message attached.
                throw new Exception("La entidad '" + entityType + "' no existe: " + ex.Message, ex);
            }
            return e;
        }

        internal Entity EntityFromJson(string json)
        {
            IDictionary<string, object> d = JsonText.Parse(json) as IDictionary<string, object>;
            // The JSON must be an object whose sys_type names the entity, e.g.
            // {"sys_type":"clientes","nombre":"x"}.
            if (d == null || !d.ContainsKey(JsonText.TypeKey))
                throw new Exception("La entidad no indica su tipo (" + JsonText.TypeKey + ")");
            Entity e = NewEntity(Convert.ToString(d[JsonText.TypeKey]));
            JsonText.Fill(e, d);
            return e;
        }

        /// <summary>
        /// Maps CLR column types to field types; ulong maps to DECIMAL, and anything unlisted, such
        /// as Guid or byte[], falls back to TEXT.
        /// </summary>
        static fieldTypes TipoDe(Type t)
        {
            if (t == typeof(bool)) return fieldTypes.LOGIC;
            if (t == typeof(DateTime)) return fieldTypes.DATE;
            if (t == typeof(int) || t == typeof(long) || t == typeof(short) || t == typeof(byte) || t == typeof(sbyte)
                || t == typeof(uint) || t == typeof(ushort)) return fieldTypes.INTEGER;
            if (t == typeof(decimal) || t == typeof(double) || t == typeof(float) || t == typeof(ulong)) return fieldTypes.DECIMAL;
            return fieldTypes.TEXT;
        }

        #endregion

        #region Ejecución sobre el driver

        /// <summary>
        /// Acceso del driver, con el último error limpio.
        /// </summary>
        protected Access Acceso
        {
            get
            {
                // A null driver is treated the same as no connection.
                Access acc = driver == null ? null : driver.Access;
                if (acc == null || !acc.Connected)
                    throw new Exception("La conexión no se encuentra establecida");
                acc.LastException.Exception = null;
                return acc;
            }
        }

        static Exception Error(Access acc, string message)
        {
            Exception ex = acc.LastException.Exception as Exception;
            return ex == null ? new Exception(message) : new Exception(ex.Message, ex);
        }

        protected DataTable Table(string id, Parameters p)
        {
            Access acc = Acceso;
            DataTable dt = driver.Query.datatable(id, p);
            if (dt == null)
                throw Error(acc, "La consulta '" + id + "' no devolvió resultados");
            return dt;
        }

        protected object Scalar(string id, Parameters p)
        {
            Access acc = Acceso;
            object o = driver.Query.scalar(id, p);
            // A null scalar on its own is a valid result; it is an error only when the Access also
            // recorded an exception.
            if (o == null && acc.LastException.Exception != null)
                throw Error(acc, id);
            return o;
        }

        protected int Execute(string id, Parameters p)
        {
            Access acc = Acceso;
            int n = driver.Query.execute(id, p);
            // A negative count from the driver is treated as failure, while zero affected rows is
            // returned normally.
            if (n < 0)
                throw Error(acc, "No fue posible ejecutar la consulta '" + id + "'");
            return n;
        }

        /// <summary>
        /// Maps each column name to its value so that one row serializes as a JSON object.
        /// </summary>
        static Dictionary<string, object> Fila(DataRow row)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            foreach (DataColumn c in row.Table.Columns)
                d[c.ColumnName] = row[c];
            return d;
        }

        #endregion
    }
}
