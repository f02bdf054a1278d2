/*
 * Fetches a service's result as a DataTable and turns it into lists. Table calls
 * ServiceProvider.Get with the Parameters collection as it stands, and List converts each row into
 * a dictionary. The generic subclass instead fills a new collection with a new typed Record per
 * row. A null table yields an empty list in both forms.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;

namespace talnoza.winShellAPI
{
    public class RowSource : IServicePoint
    {
        public IServices ServiceProvider { get; set; }
        public string ServiceName { get; set; }

        Parameters _fixedPars = new Parameters();

        public RowSource() { }
        public RowSource(IServices serviceProvider, string serviceName)
        {
            this.ServiceProvider = serviceProvider;
            this.ServiceName = serviceName;
        }
        /// <summary>
        /// The same instance is sent on every call, so values added here stay in effect for later
        /// calls.
        /// </summary>
        public Parameters Parameters
        {
            get
            {
                return _fixedPars;
            }
        }

        public DataTable Table()
        {
            try
            {
                // The cast throws if the service returns anything other than a DataTable or null.
                return (DataTable)ServiceProvider.Get(ServiceName, this.Parameters);
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        public List<IDictionary<string, object>> List()
        {
            var l = new List<IDictionary<string, object>>();
            var dt = Table();
            if (dt == null)
            {
                return l;
            }
            foreach (DataRow r in dt.Rows)
            {
                l.Add(DataServices.RowToDictionary(r));
            }
            return l;
        }
    }

    public class RowSource<ListType, DataType> : RowSource where ListType : ICollection<DataType>, new() where DataType : Record, new()
    {
        public RowSource() : base() { }
        public RowSource(IServices serviceProvider, string serviceName) : base(serviceProvider, serviceName) { }

        /// <summary>
        /// Hides the base List, so a call through a RowSource-typed reference still returns
        /// dictionaries.
        /// </summary>
        public new ListType List()
        {
            var l = new ListType();            
            var dt = Table();
            if (dt == null)
            {
                return l;
            }
            foreach (DataRow r in dt.Rows)
            {
                DataType row = new DataType();
                row.AddFrom(DataServices.RowToDictionary(r));
                l.Add(row);
            }
            return l;
        }
    }
}
