/*
 * Binds a service's DataTable to a Windows Forms grid and reshapes its columns from an optional
 * layout. RefreshData calls buscar, which merges FixedParameters with the search text, fetches
 * through ServiceProvider.Get, lets Preparing handlers swap the table, binds it, then applies each
 * colProperty in ColumnsLayout. On the first load that has a layout, the bound columns are
 * replaced by Copia copies, and colsRecreated stops later loads from rebuilding them. Loading
 * brackets the fetch, and Refreshed fires only after a load completes without error.
 */
using System;
using System.Data;
using System.Windows.Forms;
using System.Collections.Generic;
using talnoza.Services;
using talnoza.Data.DataAccess;

namespace talnoza.winShellAPI
{
    public class DataGridView : System.Windows.Forms.DataGridView, IRowsViewControl
    {
        /// <summary>
        /// Set once the first layout pass has swapped the generated columns for copies; later
        /// refreshes only reconfigure and show those copies.
        /// </summary>
        bool colsRecreated = false;
        public event System.EventHandler<LoadingEvent> Loading;
        public event System.EventHandler<EventArgs> Refreshed;
        /// <summary>
        /// Raised after the fetch and before binding; whatever Table a handler leaves in the event
        /// becomes the DataSource.
        /// </summary>
        public event System.EventHandler<OnGetDataEvent> Preparing;
        public void OnRefreshed()
        {
            if (Refreshed != null)
                Refreshed(this, new EventArgs());
        }

        public IServices ServiceProvider { get; set; }
        public string ServiceName { get; set; }
        public string FieldList { get; set; }
        /// <summary>
        /// When blank, no search parameter is sent and the search text is ignored.
        /// </summary>
        public string SearchParameterName { get; set; }

        List<object> _cols = new List<object>();
        /// <summary>
        /// Only colProperty entries are used; objects of any other type are skipped. The order here
        /// sets column order after the first layout pass.
        /// </summary>
        public List<object> ColumnsLayout
        {
            get
            {
                return _cols;
            }
        }

        Parameters _fixedPars = new Parameters();
        public Parameters FixedParameters
        {
            get
            {
                return _fixedPars;
            }
        }

        /// <summary>
        /// Null when there is no current row or it is the new-row placeholder; otherwise the bound
        /// DataRowView's row is converted using FieldList, so the grid must be bound to a
        /// DataTable-backed source.
        /// </summary>
        public IDictionary<string, object> SelectedRow
        {
            get
            {
                if (CurrentRow == null || CurrentRow.IsNewRow)
                    return null;
                return DataServices.RowToDictionary(((DataRowView)CurrentRow.DataBoundItem).Row, this.FieldList);
            }
        }

        public void RefreshData()
        {
            buscar("");
        }

        public void RefreshData(string searchText)
        {
            buscar(searchText);
        }

        private void Wait(bool status)
        {
            if (Loading != null)
                Loading(this, new LoadingEvent(status));
        }

        /// <summary>
        /// Any exception while fetching, binding or laying out ends Loading, shows the message in a
        /// box and skips Refreshed; nothing is rethrown.
        /// </summary>
        private void buscar(string txt = "")
        {
            try
            {
                bool selectInFirstRow = false;
                Wait(true);
                Parameters dtp = new Parameters();
                // A fresh Parameters is filled on every call, so the search value is never stored
                // in FixedParameters.
                foreach (KeyValuePair<string, object> fp in FixedParameters)
                {
                    dtp.add(fp.Key, fp.Value);
                }
                if (!string.IsNullOrWhiteSpace(this.SearchParameterName))
                {
                    // Sent even when txt is empty, so RefreshData() queries with an empty search
                    // value.
                    dtp.add(SearchParameterName, txt);
                }

                var dt = (DataTable)ServiceProvider.Get(ServiceName, dtp);
                Wait(false);
                // Both branches set the flag. Any non-null table therefore leads to row 0 being
                // selected below, as long as rows exist.
                if (dt != null)
                {
                    if (dt.Rows.Count < 1 && !string.IsNullOrWhiteSpace(txt))
                    {
                        selectInFirstRow = true;
                    }
                    else
                    {
                        selectInFirstRow = true;
                    }
                }
                OnGetDataEvent ev = new OnGetDataEvent();
                ev.Table = dt;
                if (Preparing != null)
                {
                    Preparing(this, ev);
                }
                // Binding comes before the layout pass because the pass works on the columns this
                // binding produced (or, later, on the copies already in the grid).
                this.DataSource = ev.Table;
                if (this.ColumnsLayout.Count > 0)
                {
                    List<DataGridViewColumn> primerasCols = new List<DataGridViewColumn>();
                    foreach (object col in this.ColumnsLayout)
                    {
                        if (col is colProperty)
                        {
                            colProperty cp = (colProperty)col;
                            // Each colProperty pass hides every column, whether it matched or not;
                            // only columns collected in primerasCols are shown again below. A
                            // field listed twice in the layout is collected twice.
                            foreach (DataGridViewColumn dgvCol in Columns)
                            {
                                if (dgvCol.DataPropertyName == cp.FieldName)
                                {
                                    dgvCol.HeaderText = cp.Caption;
                                    if (cp.Width > 0)
                                    {
                                        dgvCol.Width = cp.Width;
                                    }
                                    if (cp.MaskType == MaskType.Numeric)
                                    {
                                        dgvCol.CellTemplate.Style.Alignment = DataGridViewContentAlignment.TopRight;
                                    }
                                    if (!string.IsNullOrWhiteSpace(cp.Mask))
                                    {
                                        dgvCol.CellTemplate.Style.Format = cp.Mask;
                                    }
                                    primerasCols.Add(dgvCol);
                                }
                                dgvCol.Visible = false;
                            }
                        }
                    }
                    // First pass only: turn off auto-generation and drop the bound columns. The
                    // matched ones are still held in primerasCols for copying.
                    if (!colsRecreated)
                    {
                        this.AutoGenerateColumns = false;
                        Columns.Clear();
                    }
                    foreach (DataGridViewColumn psc in primerasCols)
                    {
                        DataGridViewColumn c = psc;
                        // On the first pass, each matched column is replaced by a copy added in
                        // layout order; afterwards the existing columns are reused. Copia does not
                        // copy Visible, so it is set explicitly.
                        if (!colsRecreated)
                            Columns.Add(c = Copia(psc));
                        c.Visible = true;
                    }
                    if (!colsRecreated)
                    {
                        colsRecreated = true;
                        this.AutoGenerateColumns = false;
                    }
                }
                // Example: a non-null table with 3 rows selects Rows[0] and focuses the grid; an
                // empty table selects nothing.
                if (selectInFirstRow && Rows.Count > 0)
                {
                    Rows[0].Selected = true;
                    this.Focus();
                }
                OnRefreshed();
            }
            catch (Exception e)
            {
                Wait(false);
                System.Windows.Forms.MessageBox.Show(e.Message);
            }
        }

        /// <summary>
        /// Columns generated by data binding are dropped on the next binding (Mono does so), so the
        /// grid keeps copies of its own.
        /// </summary>
        static DataGridViewColumn Copia(DataGridViewColumn col)
        {
            DataGridViewColumn c = (DataGridViewColumn)Activator.CreateInstance(col.GetType());
            c.Name = col.Name;
            c.DataPropertyName = col.DataPropertyName;
            c.HeaderText = col.HeaderText;
            c.Width = col.Width;
            // Cloning the template carries the Format and Alignment set in buscar over to the
            // copy.
            c.CellTemplate = (DataGridViewCell)col.CellTemplate.Clone();
            return c;
        }
    }


    /// <summary>
    /// Layout entry for one bound field: FieldName is matched against DataPropertyName, Caption
    /// becomes the header, a Width above zero overrides the column width, a Numeric MaskType
    /// right-aligns cells, and a non-blank Mask becomes the cell format string.
    /// </summary>
    public class colProperty
    {
        public int Width { get; set; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public MaskType MaskType { get; set; }
        public string Mask { get; set; }
        public SummaryOption SummaryOpt { get; set; }

        /// <summary>
        /// Leaves Width at 0 (the grid's width is kept), MaskType and SummaryOpt at Nothing, and
        /// Mask null (no format is applied).
        /// </summary>
        public colProperty() { }
        public colProperty(string field, string caption)
        {
            this.FieldName = field;
            this.Caption = caption;
            this.SummaryOpt = SummaryOption.Nothing;
        }
        public colProperty(string field, string caption, int width)
        {
            this.FieldName = field;
            this.Caption = caption;
            this.Width = width;
            this.SummaryOpt = SummaryOption.Nothing;
        }
        public colProperty(string field, string caption, int width, SummaryOption opt)
        {
            this.FieldName = field;
            this.Caption = caption;
            this.Width = width;
            this.SummaryOpt = opt;
        }
        public colProperty(string field, string caption, int width, SummaryOption opt, MaskType maskType, string mask)
        {
            this.FieldName = field;
            this.Caption = caption;
            this.Width = width;
            this.MaskType = maskType;
            this.Mask = mask;
            this.SummaryOpt = opt;
        }
        public colProperty(string field, string caption, MaskType maskType, string mask)
        {
            this.FieldName = field;
            this.Caption = caption;
            this.MaskType = maskType;
            this.Mask = mask;
            this.SummaryOpt = SummaryOption.Nothing;
        }
        public colProperty(string field, string caption, MaskType maskType, string mask, int width)
        {
            this.FieldName = field;
            this.Caption = caption;
            this.MaskType = maskType;
            this.Mask = mask;
            this.Width = width;
            this.SummaryOpt = SummaryOption.Nothing;
        }
    }
}
