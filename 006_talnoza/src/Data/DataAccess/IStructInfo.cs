using System;
using System.Collections.Generic;
using talnoza.Data.DataModel;

namespace talnoza.Data.DataAccess
{
    /// <summary>
    /// Estructura de datos de un driver: crea la base de datos y las tablas de sus entidades.
    /// </summary>
    public interface IStructInfo
    {
        Dictionary<string, EntityInfo> getEntitiesInfo();
        bool CreateDatabase(string name);
        bool CreateAllTables();
        bool CreateTable(Entity E);
        bool CreateTable(string EntityName);
        bool UpdateTable(Entity E);
        bool UpdateTable(string EntityName);
        bool CreateEnum(Enum E);
        bool logCommands { get; set; }
        List<String> Commands();
    }
}
