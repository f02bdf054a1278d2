/*
 * Adapts the shared Access layer to MariaDB/MySQL: it builds MySqlConnector connections from
 * Engine settings, quotes identifiers with backticks, supplies the last-insert-id query and hands
 * out a MySqlDefinition for schema work.
 */
using System;
using System.Data.Common;
using MySqlConnector;
using talnoza.Data.DataAccess;

namespace talnoza.Data.MySql
{
    /// <summary>
    /// Acceso a MariaDB/MySQL con MySqlConnector.
    /// </summary>
    public class MySqlAccess : Access
    {
        public MySqlAccess() { }

        protected override DbConnection CreateConnection(Engine engine)
        {
            MySqlConnectionStringBuilder cs = new MySqlConnectionStringBuilder();
            cs.Server = string.IsNullOrEmpty(engine.Host) ? "127.0.0.1" : engine.Host;
            uint port;
            // A Port that is empty, non-numeric or 0 leaves the builder's default port in place.
            if (uint.TryParse(engine.Port, out port) && port > 0)
                cs.Port = port;
            cs.UserID = engine.UserName;
            cs.Password = engine.Password;
            cs.CharacterSet = "utf8mb4";
            return new MySqlConnection(cs.ConnectionString);
        }

        public override string quote(string identifier)
        {
            // Doubling embedded backticks keeps the name a single identifier, so a`b becomes
            // `a``b`.
            return "`" + identifier.Replace("`", "``") + "`";
        }

        public override string LastInsertIdSql
        {
            get { return "SELECT LAST_INSERT_ID()"; }
        }

        public override Definition getDataDefinition()
        {
            return new MySqlDefinition(this);
        }
    }
}
