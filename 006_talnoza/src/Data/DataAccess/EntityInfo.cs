using System;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Entidad registrada en un driver: su nombre y su tabla.
    /// </summary>
    public class EntityInfo
    {
        public string name;
        public string table;

        public EntityInfo(string name, string table)
        {
            this.name = name;
            this.table = table;
        }
    }
}
