/*
 * Common contract for controls that fetch rows from a named service using fixed and search
 * parameters. They raise Loading, Preparing and Refreshed around each load and expose the selected
 * row as a dictionary; DataGridView implements it.
 */
using System.Collections.Generic;
using talnoza.Data.DataAccess;
using talnoza.Services;

namespace talnoza.winShellAPI
{
    public interface IRowsViewControl
    {
        List<object> ColumnsLayout { get; }
        string FieldList { get; set; }
        Parameters FixedParameters { get; }
        event System.EventHandler<OnGetDataEvent> Preparing;
        event System.EventHandler<LoadingEvent> Loading;
        event System.EventHandler<System.EventArgs> Refreshed;
        void RefreshData();
        void RefreshData(string searchText);
        string SearchParameterName { get; set; }
        IDictionary<string, object> SelectedRow { get; }
        string ServiceName { get; set; }
        IServices ServiceProvider { get; set; }
        void OnRefreshed();
    }
}
