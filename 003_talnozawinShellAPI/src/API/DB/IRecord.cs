using System.Collections.Generic;
using talnoza.Data.DataModel;

namespace talnoza.API.DB
{
    /// <summary>
    /// Registro: campos por nombre con su valor, que se puede llenar desde otro diccionario y
    /// convertir en la entidad que guarda IServices.Put.
    /// </summary>
    public interface IRecord : IDictionary<string, object>
    {
        /// <summary>
        /// Copia los campos de d, reemplazando los del mismo nombre.
        /// </summary>
        void AddFrom(IDictionary<string, object> d);

        /// <summary>
        /// Entidad entityName con un campo por cada campo del registro.
        /// </summary>
        Entity ToEntity(string entityName);
    }
}
