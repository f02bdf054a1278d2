using System;
using System.Data;
using System.Data.Common;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Ejecuta consultas con nombre del diccionario SQL del motor. Un error deja la excepción en
    /// Access.LastException y devuelve null (o -1 en execute).
    /// </summary>
    public class Query
    {
        protected readonly Access access;

        public Query(Access access)
        {
            this.access = access;
        }

        /// <summary>
        /// Texto SQL de la consulta con nombre; lanza si no está en el diccionario.
        /// </summary>
        protected string sqlOf(string id)
        {
            string sql = access.Engine == null ? null : access.Engine.SQLdictionary[id];
            if (string.IsNullOrEmpty(sql))
                throw new Exception("La consulta '" + id + "' no existe en el diccionario SQL");
            return sql;
        }

        /// <summary>
        /// Resultado de la consulta como tabla.
        /// </summary>
        public DataTable datatable(string id, Parameters parameters)
        {
            try
            {
                using (DbCommand cmd = access.command(sqlOf(id), parameters))
                using (DbDataReader reader = cmd.ExecuteReader())
                {
                    return ToTable(reader);
                }
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return null;
            }
        }

        /// <summary>
        /// Primer valor de la primera fila; null si no hay filas o el valor es nulo.
        /// </summary>
        public object scalar(string id, Parameters parameters)
        {
            try
            {
                using (DbCommand cmd = access.command(sqlOf(id), parameters))
                {
                    object o = cmd.ExecuteScalar();
                    return o == DBNull.Value ? null : o;
                }
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return null;
            }
        }

        /// <summary>
        /// Lector abierto sobre el resultado; quien lo pide lo cierra.
        /// </summary>
        public IDataReader rowset(string id, Parameters parameters)
        {
            try
            {
                DbCommand cmd = access.command(sqlOf(id), parameters);
                return cmd.ExecuteReader();
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return null;
            }
        }

        /// <summary>
        /// Ejecuta la consulta y devuelve las filas afectadas (-1 si falla).
        /// </summary>
        public int execute(string id, Parameters parameters)
        {
            try
            {
                using (DbCommand cmd = access.command(sqlOf(id), parameters))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                access.setException(ex);
                return -1;
            }
        }

        /// <summary>
        /// Copia las filas de un lector a una tabla con columnas del nombre y tipo del resultado.
        /// </summary>
        public static DataTable ToTable(IDataReader reader)
        {
            DataTable table = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string name = reader.GetName(i);
                string unique = name;
                int n = 1;
                while (table.Columns.Contains(unique)) unique = name + (n++);
                table.Columns.Add(unique, reader.GetFieldType(i));
            }
            object[] values = new object[reader.FieldCount];
            while (reader.Read())
            {
                reader.GetValues(values);
                table.Rows.Add(values);
            }
            table.AcceptChanges();
            return table;
        }
    }
}
