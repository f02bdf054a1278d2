using System;
using talnoza.Data.DataAccess;

namespace talnoza.Data.DataModel
{
    /// <summary>
    /// Driver de acceso a datos de una aplicación: el Access abierto, sus consultas y la creación de
    /// sus entidades por nombre.
    /// </summary>
    public interface IDataAccessDriver
    {
        /// <summary>
        /// Toma el Access (ya conectado) sobre el que trabajará el driver.
        /// </summary>
        void Initialize(Access access);

        Access Access { get; }

        Manipulation Manipulation { get; }

        Query Query { get; }

        IStructInfo Struct { get; }

        /// <summary>
        /// Nueva entidad del tipo indicado, o null si el driver no la conoce.
        /// </summary>
        object GetEntityObject(string EntityName);
    }
}
