using System;
using System.Data;
using System.Data.Common;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Último error registrado por un Access; las operaciones no lanzan, dejan aquí la excepción.
    /// </summary>
    public class ExceptionInfo
    {
        public object Exception { get; set; }
    }

    /// <summary>
    /// Acceso a datos sobre un motor. Los adaptadores descienden de esta clase y crean la conexión
    /// ADO.NET del motor; consultas, manipulación y definición trabajan sobre esa conexión.
    /// Los errores no se lanzan: la operación devuelve false/null y deja la excepción en LastException.
    /// </summary>
    public abstract class Access
    {
        private readonly ExceptionInfo lastException = new ExceptionInfo();

        /// <summary>
        /// Niveles de begin anidados; la transacción real se confirma cuando llega a cero.
        /// </summary>
        internal int TransactionLevel;

        /// <summary>
        /// Motor con el que se conectó (se conserva aunque la conexión falle).
        /// </summary>
        public Engine Engine { get; protected set; }

        public DbConnection Connection { get; protected set; }

        public DbTransaction Transaction { get; internal set; }

        public ExceptionInfo LastException
        {
            get { return lastException; }
        }

        public bool Connected
        {
            get { return Connection != null && Connection.State == ConnectionState.Open; }
        }

        /// <summary>
        /// Crea (sin abrir) la conexión del motor con sus ajustes.
        /// </summary>
        protected abstract DbConnection CreateConnection(Engine engine);

        /// <summary>
        /// Abre la conexión con los ajustes del motor y, si el motor indica un esquema, lo selecciona
        /// cuando existe.
        /// </summary>
        public virtual bool connect(Engine engine)
        {
            disconnect();
            Engine = engine;
            try
            {
                Connection = CreateConnection(engine);
                Connection.Open();
            }
            catch (Exception ex)
            {
                setException(ex);
                Connection = null;
                return false;
            }
            if (!string.IsNullOrEmpty(engine.DefaultSchema))
            {
                try { Connection.ChangeDatabase(engine.DefaultSchema); }
                catch (Exception) { }
            }
            return true;
        }

        public virtual bool disconnect()
        {
            try
            {
                if (Transaction != null)
                {
                    Transaction.Dispose();
                    Transaction = null;
                }
                TransactionLevel = 0;
                if (Connection != null)
                {
                    Connection.Close();
                    Connection.Dispose();
                    Connection = null;
                }
                return true;
            }
            catch (Exception ex)
            {
                setException(ex);
                return false;
            }
        }

        /// <summary>
        /// Selecciona el esquema (base de datos) de trabajo.
        /// </summary>
        public virtual bool setDB(string schema)
        {
            if (string.IsNullOrEmpty(schema))
                return false;
            try
            {
                if (!Connected)
                    throw new InvalidOperationException("No hay una conexión abierta");
                Connection.ChangeDatabase(schema);
                return true;
            }
            catch (Exception ex)
            {
                setException(ex);
                return false;
            }
        }

        public virtual Query getDataQuery()
        {
            return new Query(this);
        }

        public virtual Manipulation getDataManipulation()
        {
            return new Manipulation(this);
        }

        public virtual Definition getDataDefinition()
        {
            return new Definition(this);
        }

        /// <summary>
        /// Nombre de tabla o columna escrito para el motor.
        /// </summary>
        public virtual string quote(string identifier)
        {
            return "\"" + identifier + "\"";
        }

        /// <summary>
        /// Consulta que devuelve la última llave autonumérica insertada en esta conexión.
        /// </summary>
        public abstract string LastInsertIdSql { get; }

        public void setException(Exception ex)
        {
            LastException.Exception = ex;
        }

        /// <summary>
        /// Crea un comando sobre la conexión (y la transacción en curso) con los parámetros dados.
        /// </summary>
        public DbCommand command(string sql, Parameters parameters)
        {
            if (!Connected)
                throw new InvalidOperationException("No hay una conexión abierta");
            DbCommand cmd = Connection.CreateCommand();
            cmd.CommandText = sql;
            cmd.Transaction = Transaction;
            if (parameters != null)
            {
                foreach (var p in parameters)
                {
                    string name = p.Key.StartsWith("@") ? p.Key : "@" + p.Key;
                    DbParameter par = null;
                    foreach (DbParameter existing in cmd.Parameters)
                    {
                        if (string.Equals(existing.ParameterName, name, StringComparison.OrdinalIgnoreCase))
                            par = existing;
                    }
                    if (par == null)
                    {
                        par = cmd.CreateParameter();
                        par.ParameterName = name;
                        cmd.Parameters.Add(par);
                    }
                    par.Value = p.Value ?? DBNull.Value;
                }
            }
            return cmd;
        }
    }
}
