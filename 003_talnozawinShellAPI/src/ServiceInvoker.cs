/*
 * A record of named values that calls one named service on a service provider, sending its own
 * entries as parameters. Subclasses fill the record and set ServiceName and ServiceProvider, then
 * call Do for a write that must succeed, or GetRecord, GetScalar or GetTable for reads.
 */
using System;
using System.Collections.Generic;
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System.Data;

namespace talnoza.winShellAPI
{
    public class ServiceInvoker:Record, IServicePoint
    {
        public string ServiceName { get; set; }
        public IServices ServiceProvider { get; set; }

        /// <summary>
        /// Builds a fresh Parameters object on each call, copying every key and value of this
        /// record in enumeration order.
        /// </summary>
        public Parameters GetParameters()
        {
            Parameters ps = new Parameters();
            foreach (KeyValuePair<string, object> kvp in this)
                ps.add(kvp.Key, kvp.Value);

            return ps;
        }

        protected ActionResult Do()
        {
            // A result whose Success is false becomes an Exception carrying the service's message.
            ActionResult result = ServiceProvider.Put(ServiceName, GetParameters());
            if (!result.Success)
            {
                throw new Exception(result.Message);
            }
            return result;
        }

        protected IDictionary<string, object> GetRecord()
        {
            // The cast fails if the service returns anything other than a DataTable; a null or
            // zero-row table gives null.
            DataTable tabla = (DataTable)ServiceProvider.Get(ServiceName, GetParameters(), ResultType.table);
            if (tabla != null && tabla.Rows.Count > 0) {
                return DataServices.RowToDictionary(tabla, "");
            }
            return null;
        }

        protected object GetScalar()
        {
            return ServiceProvider.Get(ServiceName, GetParameters(), ResultType.scalar);
        }

        protected DataTable GetTable()
        {
            DataTable tabla = (DataTable)ServiceProvider.Get(ServiceName, GetParameters(), ResultType.table);
            // An empty table is reported as null, so callers test for null rather than Rows.Count.
            if (tabla != null && tabla.Rows.Count > 0)
            {
                return tabla;
            }
            return null;
        }
    }
}
