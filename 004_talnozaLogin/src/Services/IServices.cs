/*
 * Contract shared by the direct and the remote data services, so callers can switch between them
 * without other changes. Connect must run before the other members, and in both implementations
 * Disconnect clears IdSession and DataSession. Each JSON overload mirrors an object overload,
 * taking and returning text where the other uses Parameters, DataTable or Entity.
 */
using System.Collections.Generic;
using talnoza.Data.DataAccess;
using talnoza.Data.DataModel;
using talnoza.Data.Serialization;

namespace talnoza.Services
{
    /// <summary>
    /// Servicios de datos de una sesión: directos sobre la base de datos (DirectServices)
    /// o remotos sobre HTTP (RemoteServices).
    /// </summary>
    public interface IServices
    {
        #region Sesión

        string IdSession { get; }
        string Account { get; set; }
        /// <summary>Datos de la sesión; tras Connect contiene "qname".</summary>
        IDictionary<string, string> DataSession { get; }
        bool UseHashMD5Unicode { get; set; }

        void Connect(string qname, string user, string pwd);
        void Disconnect();
        bool CheckPermission(string user, string idPermission);
        void BurnTempPermission(string code);

        #endregion

        #region Llamadas JSON

        string Get(string id, string JSONparameters, ResultType type);
        string Get(SwapFormat format, string entityType, int sys_pk, loadLevel level);
        string Get(SwapFormat format, string entityType);
        void Put(SwapFormat format, string JSONEntity);
        ActionResult Put(string id, string JSONparameters);

        #endregion

        #region Llamadas con objetos

        /// <summary>
        /// type defaults to table; passing scalar returns a single value instead.
        /// </summary>
        object Get(string service, Parameters parameters, ResultType type = ResultType.table);
        ActionResult Put(string service, Parameters parameters);
        void Put(Entity entity);
        void Delete(string entityType, int sys_pk, bool physical);

        #endregion
    }
}
