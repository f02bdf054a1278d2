/*
 * Hosts a catalog browser window whose grid does all the data loading, while the form only relays
 * its button clicks as events for an outside handler. Most IFormCRUDBrowser properties, and the
 * Preparing, Loading and Refreshed events, pass straight through to the grid. Every refresh uses
 * the search box text as the filter: on Shown, on the refresh button, on Enter in the search box
 * and after a custom action runs. The actions drop-down is rebuilt from CRUDHandler each time it
 * opens. A clicked item runs its action through CRUDHandler and then refreshes the grid.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using talnoza.API.DB;
using talnoza.Data.DataAccess;
using talnoza.Services;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Ventana de catálogo: rejilla ligada a un servicio, botones agregar, modificar, eliminar,
    /// actualizar y acciones propias (las de CRUDHandler.InvokerInfo.Actions), y barra de búsqueda.
    /// Los botones solo avisan; el CRUDBrowser hace el trabajo.
    /// </summary>
    public partial class formCatBrw : Form, IFormCRUDBrowser
    {
        public formCatBrw()
        {
            InitializeComponent();
        }

        public event EventHandler<EventArgs> ClickAddButton;
        public event EventHandler<EventArgs> ClickDeleteButton;
        public event EventHandler<EventArgs> ClickEditButton;
        public event EventHandler<EventArgs> ClickActionsButton;

        public ICRUDHandler CRUDHandler { get; set; }
        /// <summary>
        /// Exposes the grid itself as the rows view, so callers work on the same control this form
        /// refreshes.
        /// </summary>
        public IRowsViewControl RowsView { get { return grid; } }

        public string TextSearch { get { return txtSearch.Text; } set { txtSearch.Text = value; } }
        public bool VisibleSearchBar { get { return pnlSearch.Visible; } set { pnlSearch.Visible = value; } }
        public bool VisibleAddButton { get { return btnAdd.Visible; } set { btnAdd.Visible = value; } }
        public bool VisibleEditButton { get { return btnEdit.Visible; } set { btnEdit.Visible = value; } }
        public bool VisibleDeleteButton { get { return btnDelete.Visible; } set { btnDelete.Visible = value; } }
        public bool VisibleActionsButton { get { return btnActions.Visible; } set { btnActions.Visible = value; } }
        public bool VisibleBottomBar { get { return ssBottom.Visible; } set { ssBottom.Visible = value; } }

        public List<object> ColumnsLayout { get { return grid.ColumnsLayout; } }
        public string FieldList { get { return grid.FieldList; } set { grid.FieldList = value; } }
        public Parameters FixedParameters { get { return grid.FixedParameters; } }
        public string SearchParameterName { get { return grid.SearchParameterName; } set { grid.SearchParameterName = value; } }
        public IDictionary<string, object> SelectedRow { get { return grid.SelectedRow; } }
        public string ServiceName { get { return grid.ServiceName; } set { grid.ServiceName = value; } }
        public IServices ServiceProvider { get { return grid.ServiceProvider; } set { grid.ServiceProvider = value; } }

        /// <summary>
        /// Add and remove go to the grid, so the grid holds and raises these handlers, not this
        /// form.
        /// </summary>
        public event EventHandler<OnGetDataEvent> Preparing { add { grid.Preparing += value; } remove { grid.Preparing -= value; } }
        public event EventHandler<LoadingEvent> Loading { add { grid.Loading += value; } remove { grid.Loading -= value; } }
        public event EventHandler<EventArgs> Refreshed { add { grid.Refreshed += value; } remove { grid.Refreshed -= value; } }

        public void RefreshData()
        {
            // Uses whatever is typed in the search box at this moment; an empty box passes an
            // empty string to the grid.
            grid.RefreshData(txtSearch.Text);
        }

        public void RefreshData(string searchText)
        {
            // The text is written into the box first, so a later parameterless RefreshData reloads
            // with this same search.
            txtSearch.Text = searchText;
            grid.RefreshData(searchText);
        }

        public void OnRefreshed()
        {
            grid.OnRefreshed();
        }

        private void formCatBrw_Shown(object sender, EventArgs e)
        {
            RefreshData();
        }

        private void grid_Refreshed(object sender, EventArgs e)
        {
            // Shows the grid's row count after a refresh, e.g. 12 rows gives "12 registros".
            lblRows.Text = grid.Rows.Count.ToString() + " registros";
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                RefreshData(txtSearch.Text);
                // Stops the Enter key from being processed further by the text box once the search
                // has run.
                e.SuppressKeyPress = true;
            }
        }

        private void btnAdd_Click(object sender, EventArgs e)
        {
            // Raised only when something is subscribed; the form itself does nothing on add.
            if (ClickAddButton != null) ClickAddButton(this, e);
        }

        private void btnEdit_Click(object sender, EventArgs e)
        {
            if (ClickEditButton != null) ClickEditButton(this, e);
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (ClickDeleteButton != null) ClickDeleteButton(this, e);
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RefreshData();
        }

        private void btnActions_Click(object sender, EventArgs e)
        {
            if (ClickActionsButton != null) ClickActionsButton(this, e);
        }

        // Las acciones propias se listan al abrir el menú, así reflejan el InvokerInfo vigente.
        private void btnActions_DropDownOpening(object sender, EventArgs e)
        {
            // Clearing first keeps items from an earlier opening from piling up; with no handler
            // or InvokerInfo the menu stays empty.
            btnActions.DropDownItems.Clear();
            if (CRUDHandler == null || CRUDHandler.InvokerInfo == null) return;

            foreach (var kv in CRUDHandler.InvokerInfo.Actions)
            {
                // A blank or whitespace caption falls back to the action key, e.g. key "cerrar"
                // with an empty caption shows "cerrar".
                var item = new ToolStripMenuItem(string.IsNullOrWhiteSpace(kv.Value.Caption) ? kv.Key : kv.Value.Caption);
                item.Name = kv.Key;
                // accion_Click reads the key back from Tag to choose which action to run.
                item.Tag = kv.Key;
                item.Click += accion_Click;
                btnActions.DropDownItems.Add(item);
            }
        }

        // La acción recibe una copia de la fila seleccionada, o un registro vacío si no hay fila.
        private void accion_Click(object sender, EventArgs e)
        {
            string id = (string)((ToolStripItem)sender).Tag;
            try
            {
                if (SelectedRow == null)
                {
                    // With no selected row the action is called without a record.
                    CRUDHandler.DoAction(id);
                }
                else
                {
                    var r = new Record();
                    r.AddFrom(SelectedRow);
                    CRUDHandler.DoAction(id, r);
                }
                // Reloads with the current search text so the grid shows the action's effect; it
                // is skipped when DoAction throws.
                RefreshData();
            }
            catch (Exception ex)
            {
                // Any failure, from the action or from the refresh, is shown only as its exception
                // message.
                MessageBox.Show(ex.Message);
            }
        }
    }
}
