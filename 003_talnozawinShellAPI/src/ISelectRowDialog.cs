/*
 * Contracts for a modal picker that lists rows from a service, optionally filtered by search text,
 * and exposes the chosen row afterwards. The generic form returns that row as a typed Record.
 */
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;
using System.Collections.Generic;
using System.Windows.Forms;

namespace talnoza.winShellAPI
{
    public interface ISelectRowDialog
    {
        Parameters FixedParameters { get; }
        string SearchParameterName { get; set; }
        IDictionary<string, object> SelectedRow { get; }
        string ServiceName { get; set; }
        IServices ServiceProvider { get; set; }
        DialogResult ShowDialog(string searchText = "");

        List<object> ColumnsLayout { get; }
    }
    public interface ISelectRowDialog<DataType> : ISelectRowDialog where DataType : Record, new()
    {
        new DataType SelectedRow { get; }
    }
}
