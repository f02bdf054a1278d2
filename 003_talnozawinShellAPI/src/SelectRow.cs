/*
 * Looks up one row by key. The non-generic ByKey copies FixedParameters into a fresh set, adds the
 * key under KeyParameterName, calls the service and converts the returned table to a dictionary.
 * The generic subclass wraps that dictionary in a new typed Record, or returns null when there is
 * none.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System;
using System.Collections.Generic;
using System.Data;

namespace talnoza.winShellAPI
{
    public class SelectRow<DataType, KeyType> : SelectRow, ISelectRow, ISelectRow<DataType, KeyType> where DataType : Record, new()
    {
        public SelectRow() : base() { }
        public SelectRow(IServices serviceProvider, string serviceName, string keyParamName) : base(serviceProvider, serviceName, keyParamName) { }

        /// <summary>
        /// Hides the inherited ByKey; the key is passed on as object.
        /// </summary>
        public new DataType ByKey(KeyType key)
        {
            var d = base.ByKey(key);
            if (d == null)
            {
                return null;
            }
            DataType reg = new DataType();
            reg.AddFrom(d);
            return reg;
        }
    }
    public class SelectRow : ISelectRow
    {
        public IServices ServiceProvider { get; set; }
        public string ServiceName { get; set; }
        public string KeyParameterName { get; set; }
        public SelectRow() { }
        public SelectRow(IServices serviceProvider, string serviceName, string keyParamName)
        {
            this.ServiceProvider = serviceProvider;
            this.ServiceName = serviceName;
            this.KeyParameterName = keyParamName;
        }

        Parameters _fixedPars = new Parameters();
        public Parameters FixedParameters
        {
            get
            {
                return _fixedPars;
            }
        }

        public IDictionary<string, object> ByKey(object key)
        {
            try
            {
                // Building a fresh set keeps the key out of FixedParameters, so repeated lookups
                // do not accumulate keys.
                Parameters dtp = new Parameters();
                foreach (KeyValuePair<string, object> fp in FixedParameters)
                {
                    dtp.add(fp.Key, fp.Value);
                }
                dtp.add(KeyParameterName, key);

                return DataServices.RowToDictionary((DataTable)ServiceProvider.Get(ServiceName, dtp), "");
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
