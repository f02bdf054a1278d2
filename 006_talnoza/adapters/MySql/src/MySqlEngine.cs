using System;
using talnoza.Data.DataAccess;

namespace talnoza.Data.MySql
{
    /// <summary>
    /// Motor "MY_SQL": MariaDB o MySQL. Ajustes: Host, Port (3306 por defecto), UserName, Password y
    /// DefaultSchema.
    /// </summary>
    public class MySqlEngine : Engine
    {
        public const string EngineName = "MY_SQL";

        public MySqlEngine(string sqlDictionaryFile) : base(sqlDictionaryFile) { }

        public override string Name
        {
            get { return EngineName; }
        }
    }
}
