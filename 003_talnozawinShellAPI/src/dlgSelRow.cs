using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace talnoza.winShellAPI
{
    /// <summary>
    /// Ventana de búsqueda de SelectRowDialog: lista las filas del servicio con sus parámetros
    /// fijos y el texto buscado; al aceptar entrega la fila elegida con setSelectedRow.
    /// </summary>
    internal partial class dlgSelRow : Form
    {
        private SelectRowDialog _owner;
        private string _searchText;

        public dlgSelRow(SelectRowDialog owner, string searchText)
        {
            InitializeComponent();
            _owner = owner;
            _searchText = searchText ?? "";

            if (!string.IsNullOrWhiteSpace(owner.Caption)) this.Text = owner.Caption;
            // Zero or negative sizes keep the designer's size.
            if (owner.Width > 0) this.Width = owner.Width;
            if (owner.Height > 0) this.Height = owner.Height;
            lblHelp.Text = owner.HelpText;
            lblHelp.Visible = !string.IsNullOrWhiteSpace(owner.HelpText);
            // Sin parámetro de búsqueda el texto no llegaría al servicio, así que no se ofrece.
            pnlSearch.Visible = !string.IsNullOrWhiteSpace(owner.SearchParameterName);

            grid.ServiceProvider = owner.ServiceProvider;
            grid.ServiceName = owner.ServiceName;
            grid.SearchParameterName = owner.SearchParameterName;
            foreach (KeyValuePair<string, object> kv in owner.FixedParameters)
            {
                // Fixed parameters are added to whatever the grid already holds, and columns are
                // appended the same way.
                grid.FixedParameters.add(kv.Key, kv.Value);
            }
            grid.ColumnsLayout.AddRange(owner.ColumnsLayout);
        }

        private void dlgSelRow_Shown(object sender, EventArgs e)
        {
            // The box gets the text before loading so it matches the first query.
            txtSearch.Text = _searchText;
            grid.RefreshData(_searchText);
        }

        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                grid.RefreshData(txtSearch.Text);
                // Stops Enter from going on as a key press once the search has run.
                e.SuppressKeyPress = true;
            }
        }

        private void grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // Row index -1 is the header, so double-clicking it does not accept.
            if (e.RowIndex >= 0) Aceptar();
        }

        private void btnOk_Click(object sender, EventArgs e)
        {
            Aceptar();
        }

        private void Aceptar()
        {
            var row = grid.SelectedRow;
            if (row == null)
            {
                MessageBox.Show("Seleccione una fila");
                return;
            }
            // The owner gets a copy, so a later grid refresh does not change the row it holds.
            _owner.setSelectedRow(new Dictionary<string, object>(row));
            // Setting DialogResult closes the modal dialog.
            this.DialogResult = DialogResult.OK;
        }
    }
}
