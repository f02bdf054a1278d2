/*
 * Contracts for fetching a single row by key from a service. The generic form returns that row as
 * a typed Record instead of a dictionary.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System.Collections.Generic;

namespace talnoza.winShellAPI
{
    public interface ISelectRow
    {
        IDictionary<string, object> ByKey(object key);
        Parameters FixedParameters { get; }
        string KeyParameterName { get; set; }
        string ServiceName { get; set; }
        IServices ServiceProvider { get; set; }
    }
    public interface ISelectRow<DataType, KeyType> : ISelectRow where DataType : Record, new()
    {
        new DataType ByKey(KeyType key);
    }
}
