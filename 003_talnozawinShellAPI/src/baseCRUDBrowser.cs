using System;
using System.Collections.Generic;
using talnoza.Data.DataAccess;
using talnoza.Services;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Browser sin ventana propia: envuelve un control de filas (DataGridView o Treeview) que el
    /// módulo ya tiene en su formulario. No tiene botones; el módulo llama ClickAddButton,
    /// ClickEditButton y ClickDeleteButton del CRUDBrowser.
    /// </summary>
    public class baseCRUDBrowser : IFormCRUDBrowser
    {
        private IRowsViewControl _control;

        /// <summary>
        /// All row, service and event members forward to this control, so a null control fails on
        /// first use rather than here.
        /// </summary>
        public baseCRUDBrowser(IRowsViewControl control)
        {
            _control = control;
        }

        public event EventHandler<EventArgs> ClickAddButton;
        public event EventHandler<EventArgs> ClickDeleteButton;
        public event EventHandler<EventArgs> ClickEditButton;
        public event EventHandler<EventArgs> ClickActionsButton;

        public ICRUDHandler CRUDHandler { get; set; }
        public IRowsViewControl RowsView { get { return _control; } }

        /// <summary>
        /// These flags are only stored. With no window of its own, this class shows or hides
        /// nothing.
        /// </summary>
        public string TextSearch { get; set; }
        public bool VisibleSearchBar { get; set; }
        public bool VisibleAddButton { get; set; }
        public bool VisibleEditButton { get; set; }
        public bool VisibleDeleteButton { get; set; }
        public bool VisibleActionsButton { get; set; }
        public bool VisibleBottomBar { get; set; }

        public List<object> ColumnsLayout { get { return _control.ColumnsLayout; } }
        public string FieldList { get { return _control.FieldList; } set { _control.FieldList = value; } }
        public Parameters FixedParameters { get { return _control.FixedParameters; } }
        public string SearchParameterName { get { return _control.SearchParameterName; } set { _control.SearchParameterName = value; } }
        public IDictionary<string, object> SelectedRow { get { return _control.SelectedRow; } }
        public string ServiceName { get { return _control.ServiceName; } set { _control.ServiceName = value; } }
        public IServices ServiceProvider { get { return _control.ServiceProvider; } set { _control.ServiceProvider = value; } }

        /// <summary>
        /// Subscriptions go straight to the control, so handlers are held by the control, not by
        /// this browser.
        /// </summary>
        public event EventHandler<OnGetDataEvent> Preparing { add { _control.Preparing += value; } remove { _control.Preparing -= value; } }
        public event EventHandler<LoadingEvent> Loading { add { _control.Loading += value; } remove { _control.Loading -= value; } }
        public event EventHandler<EventArgs> Refreshed { add { _control.Refreshed += value; } remove { _control.Refreshed -= value; } }

        public void RefreshData()
        {
            // A null TextSearch is sent as an empty search.
            _control.RefreshData(TextSearch ?? "");
        }

        public void RefreshData(string searchText)
        {
            // Kept so a later RefreshData() repeats this search.
            TextSearch = searchText;
            _control.RefreshData(searchText);
        }

        public void OnRefreshed()
        {
            _control.OnRefreshed();
        }
    }
}
