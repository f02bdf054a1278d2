/*
 * Supplies the MariaDB/MySQL column types and DDL for the shared Definition layer. Tables get an
 * auto-increment integer key named sys_pk. Each field is mapped to a column type, and types not
 * handled here fall back to the base class. Database creation reports failure through Access
 * instead of throwing.
 */
using System;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;

namespace talnoza.Data.MySql
{
    /// <summary>
    /// Tipos de columna y bases de datos de MariaDB/MySQL.
    /// </summary>
    public class MySqlDefinition : Definition
    {
        public MySqlDefinition(Access access) : base(access) { }

        protected override string primaryKeyColumn()
        {
            return q("sys_pk") + " INT NOT NULL AUTO_INCREMENT PRIMARY KEY";
        }

        protected override string columnType(IField field)
        {
            switch (field.type)
            {
                case fieldTypes.TEXT:
                    stringFieldDef s = field as stringFieldDef;
                    // A TEXT field that is not a stringFieldDef gets 255. A size of 4000 gives
                    // VARCHAR(4000), while 4001 gives MEDIUMTEXT.
                    int size = s == null ? 255 : s.size;
                    // Los textos largos no caben en una fila como VARCHAR.
                    return size > 4000 ? "MEDIUMTEXT" : "VARCHAR(" + size + ")";
                case fieldTypes.INTEGER:
                case fieldTypes.ENTITY:
                    return "INT";
                case fieldTypes.DATE:
                    return "DATETIME";
                case fieldTypes.LOGIC:
                    return "TINYINT(1)";
            }
            return base.columnType(field);
        }

        public override bool createDatabase(string name)
        {
            try
            {
                exec("CREATE DATABASE " + q(name) + " CHARACTER SET utf8mb4");
                return true;
            }
            catch (Exception ex)
            {
                // The exception is stored on the Access object and false is returned, so callers
                // check the result rather than catch.
                access.setException(ex);
                return false;
            }
        }
    }
}
